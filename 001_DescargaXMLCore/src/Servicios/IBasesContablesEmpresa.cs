/*
 * Fetches a company's accounting bases; the sinCache flag defaults to false.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

public interface IBasesContablesEmpresa
{
    Task<BasesDeEmpresa> ObtenerAsync(Empresa empresa, CancellationToken ct, bool sinCache = false);
}
