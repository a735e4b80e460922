using System.Text.Json.Serialization;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Equipo;
namespace Pelterio.Actualizaciones.Aplicador;
/// <summary>Último paso que una corrida completó o en el que falló. Es suficiente para decidir una reversión conservadora.</summary>
public enum FaseAplicacion
{
    /// <summary>
    /// Order matters: ReanudarAsync compares phases with &gt;=, so new members must go in run
    /// order.
    /// </summary>
    Inicial,
    Respaldo,
    Reemplazo,
    Pasos,
    Arranque
}
/// <summary>Estado persistido en <c>progreso.json</c> y retomado por el Ejecutor tras una interrupción.
/// <para>La ruta la calcula <see cref="Ruta"/>. <see cref="Respaldados"/> y <see cref="Nuevos"/> son los pares
/// (destino, ruta) ya procesados; <see cref="RutaBak"/> es el respaldo de la base.</para></summary>
public sealed class Progreso
{
    public List<EntradaArchivo> Respaldados { get; set; } = [];
    public List<EntradaArchivo> Nuevos { get; set; } = [];
    public string? RutaBak { get; set; }
    /// <summary>
    /// This is true once the pool was, or may have been, started with new code. The revert then
    /// restores the database.
    /// </summary>
    public bool PoolArrancado { get; set; }
    /// <summary>Última fase alcanzada por la corrida.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<FaseAplicacion>))]
    public FaseAplicacion Fase { get; set; }
    /// <summary>
    /// Progress lives in the version's backup folder, next to the file backups.
    /// </summary>
    public static string Ruta(RutasActualizador rutas, string version) => Path.Combine(rutas.CarpetaRespaldos(version), "progreso.json");
}
/// <summary>Un archivo del respaldo: el destino decide la raíz donde vivía y la ruta relativa se conserva intacta (subcarpetas incluidas).</summary>
public sealed record EntradaArchivo(DestinoArchivo Destino, string Ruta);
