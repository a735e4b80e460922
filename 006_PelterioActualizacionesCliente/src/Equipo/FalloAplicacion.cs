namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>
/// Falla de la aplicación con su código de reporte: el detalle queda en la excepción y
/// el mensaje para DCAL es la pareja código + mensaje. El código se valida al nacer.
/// </summary>
public sealed class FalloAplicacion : Exception
{
    public FalloAplicacion(string codigo, string detalle, Exception? causa = null)
        : base(detalle, causa)
    {
        // An unknown code throws ArgumentException instead of building the exception, so ParaDcal
        // always finds a text.
        if (!CodigosReporte.EsConocido(codigo))
            throw new ArgumentException($"Código de reporte desconocido: {codigo}.", nameof(codigo));
        Codigo = codigo;
    }

    public string Codigo { get; }
    public string ParaDcal => CodigosReporte.Mensaje(Codigo);
}
