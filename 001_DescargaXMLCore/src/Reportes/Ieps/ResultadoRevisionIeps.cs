/*
 * Report result holding the issued and received sections; Vacio pairs two empty ones.
 */
namespace DescargaXML.Core.Reportes.Ieps;

public sealed record ResultadoRevisionIeps(SeccionRevisionIeps Emitidas, SeccionRevisionIeps Recibidas)
{
    public static ResultadoRevisionIeps Vacio { get; } = new(SeccionRevisionIeps.Vacia, SeccionRevisionIeps.Vacia);
}
