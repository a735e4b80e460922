/*
 * Builds the Windows effects bundle from the configuration and adds the Windows uninstall-registry
 * writer, the effect that ActualizarEntrada needs.
 */
using System.Runtime.Versioning;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Windows;
namespace Pelterio.Actualizaciones.Aplicador;
public static class ProveedorEfectos
{
    [SupportedOSPlatform("windows")]
    public static Efectos Crear(ConfiguracionActualizador config)
    {
        var windows = EfectosWindows.Crear(config);
        return new Efectos(windows.Servicios, windows.Iis, windows.Sql, windows.Procesos, windows.Sitio, windows.Disco,
            new RegistroDesinstalacionWindows());
    }
}
