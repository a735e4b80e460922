/*
 * Immutable value-equality record pairing Base and Id with Codigo and Nombre.
 */
namespace DescargaXML.Core.Servicios;

public sealed record SegmentoNegocioContable(string Base, int Id, string Codigo, string Nombre);
