namespace DescargaXML.PortalSat;

using DescargaXML.Core.Dominio;

/// <summary>
/// Lo que el cliente del portal necesita para una familia de declaraciones: en qué portal viven, cómo
/// se entra y sale, y cómo se arman la URL de consulta y la de descarga.
/// </summary>
/// <param name="Raiz">Raíz del aplicativo, en minúsculas y con barra final.</param>
/// <param name="Entrada">Página de entrada al aplicativo.</param>
/// <param name="HostRegreso">Host del aplicativo del trámite, aceptado como válido al volver del login.</param>
/// <param name="UrlConsulta">Pantalla de consulta de la familia.</param>
internal sealed record PerfilPortalDeclaraciones(
    string Raiz,
    string Entrada,
    string HostRegreso,
    Func<int, string> UrlConsulta,
    string? TipoConcepto,
    bool ConsultaPagos,
    Func<int, string, int, int, string> UrlDescarga);

/// <summary>
/// The Func arguments are (tipo, numero, ejercicio, periodo). Mensual ignores periodo, while Diot
/// pads it to three digits (3 gives "003") and escapes numero. Numbers use invariant culture.
/// </summary>
internal static class PerfilesPortal
{
    /// <summary>
    /// Shared by the Diot profile's Raiz and its download URL, so both point at the same host.
    /// </summary>
    private const string RaizDiot = "https://pstcdi.clouda.sat.gob.mx/";

    /// <summary>
    /// esPersonaMoral only matters for Anual: true selects the anualpm host and false selects
    /// anualpf. Any other family throws NotSupportedException.
    /// </summary>
    public static PerfilPortalDeclaraciones Para(FamiliaDeclaracion familia, bool esPersonaMoral = true) => familia switch
    {
        FamiliaDeclaracion.Mensual => new(
            "https://pstcdypisr.clouda.sat.gob.mx/",
            "https://pstcdypisr.clouda.sat.gob.mx/",
            "pstcdypisr",
            AyudasDeclaraciones.UrlConsulta,
            null,
            ConsultaPagos: true,
            (tipo, numero, ejercicio, _) => AyudasDeclaraciones.UrlDescarga(tipo, numero, ejercicio)),
        FamiliaDeclaracion.Diot => new(
            RaizDiot,
            "https://pstcdi.clouda.sat.gob.mx/Home",
            "pstcdi",
            tipo => "https://pstcdi.clouda.sat.gob.mx/Consulta/Consulta/" + tipo.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "9006",
            ConsultaPagos: false,
            (tipo, numero, ejercicio, periodo) =>
                $"{RaizDiot}Consulta/RecuperarArchivo?enLinea=0&tipoDocumento={tipo.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $"&numeroOperacion={Uri.EscapeDataString(numero)}&ejercicio={ejercicio.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $"&tipoArchivo=0&periodo={periodo.ToString("000", System.Globalization.CultureInfo.InvariantCulture)}&tipoConcepto=9006"),
        FamiliaDeclaracion.Anual => PerfilAnual(esPersonaMoral
            ? "anualpm"
            : "anualpf"),
        _ => throw new NotSupportedException($"La familia {familia} no se consulta por este flujo.")
    };

    /// <summary>El perfil de la anual para un host dado, que es desde dónde se entra y a dónde se vuelve.</summary>
    private static PerfilPortalDeclaraciones PerfilAnual(string host)
    {
        var raiz = $"https://{host}.clouda.sat.gob.mx/";
        // The download delegate always throws, because the annual files come through
        // UrlGeneraArchivo instead.
        return new(
            raiz,
            raiz + "Home",
            host,
            tipo => $"{raiz}Consulta/Consulta?tipoDocumento={tipo.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            null,
            ConsultaPagos: true,
            (_, _, _, _) => throw new NotSupportedException(
                "La anual descarga con UrlGeneraArchivo y el blob de la tarjeta."));
    }

    /// <summary>
    /// La URL de GeneraArchivo/GeneraArchivoPdf con el <paramref name="uriBlob"/> de la tarjeta,
    /// con la que se descarga la anual.
    /// </summary>
    internal static string UrlGeneraArchivo(string raiz, int tipoDocumento, string numeroOperacion, string uriBlob) =>
        $"{raiz}GeneraArchivo/GeneraArchivoPdf?enLinea=0&numeroOperacion={numeroOperacion}" +
        $"&tipoDocumento={tipoDocumento.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
        $"&uriBlob={Uri.EscapeDataString(uriBlob)}";
}
