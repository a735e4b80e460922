namespace DescargaXML.Instalador.Modelo;

/// <summary>Una dirección de red del servidor y si su interfaz tiene puerta de enlace.</summary>
public sealed record DireccionRed(string Direccion, bool TienePuertaDeEnlace);

/// <summary>
/// El atajo al sitio: un .url "Control Agent" que abre la dirección del sitio con su icono, con IP porque
/// un nombre de máquina en la red corporativa no siempre resuelve.
/// </summary>
public static class AccesoDirecto
{
    /// <summary>El nombre del acceso (también el del archivo).</summary>
    public const string NombreAcceso = "Control Agent";

    /// <summary>El nombre del archivo en el escritorio: el nombre del acceso más el .url que lo hace un acceso web.</summary>
    public const string NombreArchivo = NombreAcceso + ".url";

    /// <summary>Dónde queda el icono del acceso.</summary>
    public const string RutaIcono = @"C:\ProgramData\PelterioControlAgent\control-agent.ico";

    /// <summary>El nombre del recurso del icono.</summary>
    public const string NombreRecursoIcono = "control-agent.ico";

    /// <summary>
    /// Las direcciones que se ofrecen, en el orden en que salen: solo las que se pueden escribir en un
    /// acceso web (IPv4 que no sea del loopback, 127.x, ni de APIPA, 169.254.x), sin repetidas (varias
    /// interfaces pueden traer la misma IP).
    /// </summary>
    public static IReadOnlyList<string> Candidatas(IEnumerable<DireccionRed> direcciones)
    {
        // Trimmed before Distinct, so the same IP with and without surrounding spaces appears
        // once.
        return Usables(direcciones).Select(d => d.Direccion.Trim()).Distinct().ToList();
    }

    /// <summary>
    /// La que se deja seleccionada: la primera con puerta de enlace o, a falta de ella, la primera usable.
    /// </summary>
    public static string? PorOmision(IEnumerable<DireccionRed> direcciones)
    {
        var usables = Usables(direcciones).ToList();
        // With no usable address at all this gives null, so nothing is preselected.
        var principal = usables.FirstOrDefault(d => d.TienePuertaDeEnlace) ?? usables.FirstOrDefault();
        return principal?.Direccion.Trim();
    }

    /// <summary>
    /// Que el texto es una IPv4 escrita con sus cuatro partes (IPAddress.TryParse también acepta formas más cortas).
    /// </summary>
    public static bool EsIpv4(string? texto)
    {
        // Null, empty or blank text is never an IPv4.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }
        var t = texto.Trim();
        // The four-part check rejects short forms that TryParse accepts, such as 10.1, which it
        // would read as 10.0.0.1.
        return t.Split('.').Length == 4
               && System.Net.IPAddress.TryParse(t, out var ip)
               && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }

    /// <summary>La dirección del sitio tal cual la muestra la pantalla: el trim y el puerto terminan en barra.</summary>
    public static string Url(string ip, int puerto) => $"http://{ip.Trim()}:{puerto}/";

    /// <summary>
    /// El texto del .url con CRLF: la sección [InternetShortcut] con la dirección y el icono.
    /// </summary>
    public static string Contenido(string ip, int puerto)
    {
        const string nl = "\r\n";
        var lineas = new[]
        {
            "[InternetShortcut]",
            "URL=" + Url(ip, puerto),
            "IconFile=" + RutaIcono,
            "IconIndex=0"
        };
        // Every line, the last included, ends in CRLF, the Windows line ending for this INI-style
        // file.
        return string.Join(nl, lineas) + nl;
    }

    private static IEnumerable<DireccionRed> Usables(IEnumerable<DireccionRed> direcciones) =>
        direcciones.Where(d => EsIpv4(d.Direccion) && !EsLoopbackOApipa(d.Direccion.Trim()));

    /// <summary>
    /// Ordinal prefix checks on the trimmed text. EsIpv4 has already made sure it is a four-part
    /// IPv4.
    /// </summary>
    private static bool EsLoopbackOApipa(string ip) => ip.StartsWith("127.", StringComparison.Ordinal) || ip.StartsWith("169.254.", StringComparison.Ordinal);
}

/// <summary>
/// Un reporte del motor de instalación: Texto y Nivel para el log del usuario, Fase para el panel de
/// pasos. Fase null significa que el texto es bitácora, y el panel no avanza ni retrocede.
/// </summary>
public sealed record AvanceInstalacion(string Texto, NivelAvance Nivel = NivelAvance.Info, int? Fase = null)
{
    /// <summary>Un dato del avance que pertenece a una fase del panel (o a la bitácora si fase es null).</summary>
    public static AvanceInstalacion Info(string texto, int? fase = null) => new(texto, NivelAvance.Info, fase);

    /// <summary>Un aviso, sin fase.</summary>
    public static AvanceInstalacion Aviso(string texto) => new(texto, NivelAvance.Aviso, null);

    /// <summary>Un paso nuevo: el panel marca la fase.</summary>
    public static AvanceInstalacion Inicio(int fase) => new(null!, NivelAvance.Info, fase);
}
