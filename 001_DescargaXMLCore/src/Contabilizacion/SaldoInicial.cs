using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

// Una cuenta de otro catálogo en distinto formato. Duck-typed a propósito: quien llama
// conoce sus propios tipos y mapea a los suyos, así que el motor ni se entera de quién está
// atrás.
public sealed record CuentaPrecedente(
    string Codigo,
    string Nombre,
    string Agrupador,
    string? Segmento = null,
    string? MonedaSat = null,
    IReadOnlyList<string>? SegmentosVistos = null,
    string Origen = "historial");

/// <summary>
/// Pairs the RFC found similar with that CFDI's posting. The record adds no checks on either value.
/// </summary>
public sealed record FuenteParecido(string RfcParecido, PolizaCfdi Poliza);
