using System.Text.Json;
using DescargaXML.Core.Exportacion;

namespace DescargaXML.Core.CargaManual;

/// <summary>
/// Cargas manuales en revisión, por usuario: raíz/usuario/carga con meta.json, un PDF por renglón
/// (&lt;indice&gt;.pdf) y revision.json con los renglones detectados.
/// </summary>
public sealed class CarpetaCargas : CarpetaTemporalPorUsuario
{
    public static readonly TimeSpan Vigencia = TimeSpan.FromHours(2);

    public CarpetaCargas(string raiz) : base(raiz) { }

    public Guid Crear(string usuario, DateTime ahoraUtc)
    {
        var id = Guid.NewGuid();
        var carpeta = DirSolicitud(usuario, id);
        Directory.CreateDirectory(carpeta);
        Escribir(Path.Combine(carpeta, "meta.json"), JsonSerializer.SerializeToUtf8Bytes(new { CreadaUtc = ahoraUtc }));
        return id;
    }

    public void GuardarPdf(string usuario, Guid id, int indice, byte[] pdf)
        => Escribir(RutaPdf(usuario, id, indice), pdf);

    /// <summary>Lanza FileNotFoundException o DirectoryNotFoundException si la carga o el archivo ya no están.</summary>
    public byte[] LeerPdf(string usuario, Guid id, int indice)
        => File.ReadAllBytes(RutaPdf(usuario, id, indice));

    public void GuardarRevision(string usuario, Guid id, IReadOnlyList<RenglonCarga> renglones)
        => Escribir(Path.Combine(DirSolicitud(usuario, id), "revision.json"), JsonSerializer.SerializeToUtf8Bytes(renglones));

    /// <summary>Los renglones de la carga; null si la carga ya no está o no se puede leer.</summary>
    public List<RenglonCarga>? LeerRevision(string usuario, Guid id)
    {
        var ruta = Path.Combine(DirSolicitud(usuario, id), "revision.json");
        try
        {
            return JsonSerializer.Deserialize<List<RenglonCarga>>(File.ReadAllBytes(ruta));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string RutaPdf(string usuario, Guid id, int indice)
        => Path.Combine(DirSolicitud(usuario, id), indice.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".pdf");

    // Se escribe a un .tmp y se mueve, para que nadie lea un archivo a medias.
    private static void Escribir(string ruta, byte[] contenido)
    {
        var tmp = ruta + ".tmp";
        File.WriteAllBytes(tmp, contenido);
        File.Move(tmp, ruta, overwrite: true);
    }
}
