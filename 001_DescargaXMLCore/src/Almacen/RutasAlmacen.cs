using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Rutas relativas dentro del almacen archivo a archivo (seccion 2): <c>documentos/&lt;RFC empresa&gt;/&lt;carpeta&gt;/&lt;Tipo&gt;/&lt;nombre&gt;</c>.
/// La carpeta por periodo es <c>2026-04</c> para meses y <c>2025-anual</c> para los periodos 0 y 13: ordena
/// por nombre en la lista sin necesidad de parsear texto aleatorio.
/// </summary>
public static class RutasAlmacen
{
    public const string Raiz = "documentos";
    private const string SufijoAnual = "-anual";

    /// <summary>
    /// Zero-padded so folders sort by name: CarpetaMes(2026, 4) gives "2026-04", which sorts before
    /// "2026-10".
    /// </summary>
    public static string CarpetaMes(int anio, int mes) => $"{anio:0000}-{mes:00}";

    public static string CarpetaAnual(int anio) => $"{anio:0000}{SufijoAnual}";

    /// <summary>Periodos 0 y 13 no son un mes: caen en la carpeta anual del ejercicio.</summary>
    public static string CarpetaPeriodo(int ejercicio, int periodo) =>
        periodo is 0 or 13 ? CarpetaAnual(ejercicio) : CarpetaMes(ejercicio, periodo);

    /// <summary>
    /// An unknown type throws instead of producing a folder without a name.
    /// </summary>
    public static string CarpetaTipo(TipoArchivoAlmacen tipo) => tipo switch
    {
        TipoArchivoAlmacen.DeclaracionMensual => "Declaracion mensual",
        TipoArchivoAlmacen.DeclaracionAnual => "Declaracion anual",
        TipoArchivoAlmacen.Diot => "DIOT",
        TipoArchivoAlmacen.ContabilidadElectronica => "Contabilidad electronica",
        TipoArchivoAlmacen.OpinionSat => "Opinion SAT",
        TipoArchivoAlmacen.OpinionImss => "Opinion IMSS",
        TipoArchivoAlmacen.Constancia => "Constancia",
        TipoArchivoAlmacen.BuzonTributario => "Buzon Tributario",
        TipoArchivoAlmacen.VisorNomina => "Visor nomina",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo))
    };

    public static string Pdf(string rfc, string carpeta, TipoArchivoAlmacen tipo, string nombreArchivo) =>
        $"{Raiz}/{Limpiar(rfc)}/{carpeta}/{CarpetaTipo(tipo)}/{Limpiar(nombreArchivo)}";

    /// <summary>Sustituye la extension por <c>_n</c> + extension para el plan A de colision.</summary>
    public static string ConSufijo(string ruta, int n)
    {
        // Only a dot after the last slash counts as an extension. With n = 2,
        // "documentos/a.b/acuse" becomes "documentos/a.b/acuse_2", while "acuse.pdf" becomes
        // "acuse_2.pdf".
        var punto = ruta.LastIndexOf('.');
        var sep = ruta.LastIndexOf('/');
        return punto > sep ? $"{ruta[..punto]}_{n}{ruta[punto..]}" : $"{ruta}_{n}";
    }

    /// <summary>
    /// Los XML van en <c>documentos/&lt;RFC&gt;/&lt;Año-Mes&gt;/XML/(Recibidos|Emitidos)/&lt;uuid&gt;.xml</c>.
    /// La clasificacion de sentido es la misma que calculan la descarga y el buzon: emitida cuando el RFC de la
    /// empresa es el emisor, recibida en cualquier otro caso.
    /// </summary>
    public static string Xml(string rfcEmpresa, string rfcEmisor, DateTime fecha, string uuid) =>
        $"{Raiz}/{Limpiar(rfcEmpresa)}/{CarpetaMes(fecha.Year, fecha.Month)}/XML/" +
        $"{(MismoRfc(rfcEmpresa, rfcEmisor) ? "Emitidos" : "Recibidos")}/{Limpiar(uuid)}.xml";

    public static string Retencion(string rfcEmpresa, string rfcEmisor, DateTime fechaExpedicion, string uuid) =>
        $"{Raiz}/{Limpiar(rfcEmpresa)}/{CarpetaMes(fechaExpedicion.Year, fechaExpedicion.Month)}/XML/" +
        $"{(MismoRfc(rfcEmpresa, rfcEmisor) ? "Retenciones emitidas" : "Retenciones recibidas")}/{Limpiar(uuid)}.xml";

    public static string Limpiar(string segmento)
    {
        // The fixed characters are added to the platform list so the result is the same on every
        // operating system.
        var invalidos = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        // Trailing spaces and dots are removed after replacing, so "a/b. " becomes "a_b".
        var limpio = new string(segmento.Select(c => invalidos.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd(' ', '.');
        // A segment left empty becomes "_", so a path never gets an empty folder name.
        return limpio.Length == 0 ? "_" : limpio;
    }

    /// <summary>Filas ya migradas a esta ruta no se vuelven a mover.</summary>
    public static bool EsRutaNueva(string? ruta) => ruta?.StartsWith(Raiz + "/", StringComparison.Ordinal) == true;

    /// <summary>Mes de la carpeta, hasta con el plan A (<c>_1</c>) y tolerando el periodo anual del IVA.</summary>
    public static DateOnly MesDeCarpeta(string carpeta) =>
        carpeta.EndsWith(SufijoAnual, StringComparison.Ordinal)
            ? new DateOnly(int.Parse(carpeta[..4]), 12, 1)
            : new DateOnly(int.Parse(carpeta[..4]), int.Parse(carpeta[5..7]), 1);

    /// <summary>
    /// Compared after trimming and ignoring case, so a padded or lower-case RFC still matches the
    /// issuer.
    /// </summary>
    private static bool MismoRfc(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
