/*
 * Builds every file and folder path the updater uses under a single data root, which defaults to a
 * fixed ProgramData folder.
 */
using System.IO;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

public sealed class RutasActualizador
{
    public const string RaizPorDefecto = @"C:\ProgramData\PelterioControlAgent\Actualizador";
    private string RaizDatos { get; }

    public RutasActualizador(string raizDatos = RaizPorDefecto)
    {
        RaizDatos = raizDatos;
    }

    /// <summary>
    /// Each path is recombined from the root on every access.
    /// </summary>
    public string ActualizadorJson => Path.Combine(RaizDatos, "actualizador.json");
    public string ManifiestoInstalado => Path.Combine(RaizDatos, "manifiesto-instalado.json");
    public string EstadoJson => Path.Combine(RaizDatos, "estado.json");
    public string PlanJson => Path.Combine(RaizDatos, "plan.json");
    public string ResultadoJson => Path.Combine(RaizDatos, "resultado.json");
    /// <summary>
    /// Staging and backup folders are per version: for example, version 2.1.0 stages under the root
    /// in preparacion\2.1.0.
    /// </summary>
    public string CarpetaPreparacion(string version) => Path.Combine(RaizDatos, "preparacion", version);
    public string CarpetaRespaldos(string version) => Path.Combine(RaizDatos, "respaldos", version);
}
