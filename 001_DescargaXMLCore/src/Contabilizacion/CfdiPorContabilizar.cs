namespace DescargaXML.Core.Contabilizacion;

/// <summary>Un CFDI con su forma de póliza y los papeles contables que requiere.</summary>
public sealed record CfdiPorContabilizar(
    string Uuid,
    string Tipo,
    SentidoCfdi Sentido,
    DateTime Fecha,
    DateTime FechaFlujo,
    string Serie,
    string Folio,
    string RfcContraparte,
    string NombreContraparte,
    decimal Total,
    string Moneda,
    decimal? TipoCambio,
    string MetodoPago,
    bool EsPedimento,
    FormaPoliza? Forma,
    FaltanteContabilizacion FaltanteForma,
    PrecedenteResumen Precedente,
    IReadOnlyList<PapelContable> Obligatorios,
    IReadOnlyList<PapelContable> Opcionales,
    IReadOnlyList<PapelContable> Faltan,
    IReadOnlyList<FaltanteContabilizacion>? Faltantes = null);
