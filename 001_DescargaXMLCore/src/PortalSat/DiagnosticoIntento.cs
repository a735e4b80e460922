using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Qué estaba haciendo el intento en curso: su número y el tipo de
/// documento. Se guarda por flujo asíncrono para que quien escriba datos de
/// diagnóstico pueda atribuirlos al intento correcto.
/// </summary>
public static class DiagnosticoIntento
{
    public sealed record ContextoIntento(int IntentoId, TipoDocumentoPortalSat Tipo);

    public static ContextoIntento? Actual
    {
        get => Contexto.Value;
        set => Contexto.Value = value;
    }

    /// <summary>
    /// AsyncLocal values flow into awaits and tasks started later, but a value set inside them does
    /// not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<ContextoIntento?> Contexto = new();
}
