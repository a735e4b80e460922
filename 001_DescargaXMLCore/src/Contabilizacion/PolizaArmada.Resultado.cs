namespace DescargaXML.Core.Contabilizacion;

/// <summary>Una factura que NO entró a alguna póliza y por qué, con los faltantes que lo impidieron.</summary>
public sealed record PolizaRechazada(IReadOnlyList<string> Uuids, string Motivo, IReadOnlyList<FaltanteContabilizacion> Faltantes);

/// <summary>El resultado de armar las pólizas: las armadas y las rechazadas con su motivo.</summary>
public sealed record ResultadoArmado(IReadOnlyList<PolizaArmada> Polizas, IReadOnlyList<PolizaRechazada> Rechazadas);
