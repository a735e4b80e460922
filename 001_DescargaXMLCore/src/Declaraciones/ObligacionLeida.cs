/*
 * Immutable record pairing a description with an optional start date and an optional declaration
 * family.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Declaraciones;

public sealed record ObligacionLeida(string Descripcion, DateOnly? FechaInicio, FamiliaDeclaracion? Familia);
