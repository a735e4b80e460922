namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una cuenta candidata para cuenta superior:
/// el código y nombre, el Grupo, la MonedaSAT y los lugares libres.
/// </summary>
public sealed record CandidataCuentaSuperior(string Codigo, string Nombre, string Grupo, string? MonedaSat, int? LugaresLibres);
