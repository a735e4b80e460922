using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Servicio;

/// <summary>
/// Deja listo y lanza el Aplicador. Sus propios archivos (destino Aplicador) no puede reemplazarlos
/// mientras corre: los copia el servicio antes de lanzarlo, y el plan no los lleva.
/// </summary>
public sealed class LanzadorAplicador(ConfiguracionActualizador config, RutasActualizador rutas, IProcesos procesos)
{
    public const string Ejecutable = "Aplicador.exe";

    /// <summary>La raíz de datos del actualizador: tiene actualizador.json, plan.json y respaldos/.</summary>
    public string Raiz { get; } = Path.GetDirectoryName(rutas.ActualizadorJson)!;

    /// <summary>
    /// Escribe plan.json y lanza el Aplicador desacoplado. Al reanudar, plan.json se queda como
    /// está y el Aplicador recibe --reanudar.
    /// </summary>
    public void Lanzar(PlanAplicacion plan)
    {
        if (!plan.Reanudar)
            ArchivoJson.Escribir(rutas.PlanJson, plan);

        var argumentos = new List<string> { "--plan", rutas.PlanJson, "--datos", Raiz };
        if (plan.Reanudar)
            argumentos.Add("--reanudar");
        procesos.LanzarDesacoplado(Path.Combine(config.CarpetaAplicador, Ejecutable), argumentos);
    }

    /// <summary>
    /// Copia desde la preparación de la versión los archivos del Aplicador que cambian y borra los
    /// que la versión retira.
    /// </summary>
    public void CopiarArchivos(string version, PlanDiferencias diferencias)
    {
        var preparacion = rutas.CarpetaPreparacion(version);
        foreach (var archivo in diferencias.Reemplazar.Where(a => a.Destino == DestinoArchivo.Aplicador))
        {
            var destino = Ruta(archivo.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.Copy(Path.Combine(preparacion, archivo.Sha256), destino, overwrite: true);
        }
        foreach (var archivo in diferencias.Eliminar.Where(a => a.Destino == DestinoArchivo.Aplicador))
            File.Delete(Ruta(archivo.Ruta));
    }

    private string Ruta(string relativa) => Path.Combine(config.CarpetaAplicador, relativa.Replace('/', Path.DirectorySeparatorChar));
}
