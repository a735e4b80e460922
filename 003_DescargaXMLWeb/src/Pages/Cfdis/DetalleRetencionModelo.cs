using DescargaXML.Core.Dominio;
using DescargaXML.Core.Retenciones;

namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>Modelo de lectura del detalle de una retención.</summary>
public sealed record DetalleRetencionModelo(
    RetencionDescargada Fila,
    RetencionDatos? Datos,
    string? Error,
    string? Contabilidad,
    string? Consulta);
