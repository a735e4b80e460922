namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Datos leídos de la pestaña «Visor» del portal: periodos, RFC ampliado, facturas y nómina, con el paso y el
/// mensaje del fallo cuando lo hubo.
/// </summary>
public sealed record ResultadoVisor(
    string? JsonPeriodos, string? JsonRfcAmpliado,
    IReadOnlyList<RespuestaFacturasVisor> Facturas, IReadOnlyList<NominaVisorLeida> Nomina,
    string? FalloFacturas, string? FalloNomina,
    int? PasoFallido, string? Mensaje, string? CierreSesion = null)
{
    /// <summary>Fallo en bruto, sin nada que se pueda reusar.</summary>
    public static ResultadoVisor Fallo(int paso, string mensaje, string? cierre = null)
        => new(null, null, [], [], null, null, paso, mensaje, cierre);

    /// <summary>
    /// Success depends only on PasoFallido being null, so a success can still carry FalloFacturas
    /// or FalloNomina. Fallo always sets a step, so its results never count as success.
    /// </summary>
    public bool Exito => PasoFallido is null;
}
