namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Las respuestas del asistente: con qué SQL hablar, qué nombres ponerle a
/// las piezas y dónde abrirá la página. Inmutable: se construye entera y no
/// cambia después.
/// </summary>
public sealed record DatosInstalacion(
    string Servidor,
    string UsuarioSql,
    string PasswordSql,
    string Base,
    string Sitio,
    string Carpeta,
    int Puerto,
    string UrlAdd,
    string UsuarioInicial,
    string PasswordInicial,
    // Cómo se llega a la página terminada. Null si no se conoce.
    string? DireccionAcceso = null)
{
    /// <summary>
    /// El nombre con el que IIS conoce al grupo de aplicaciones del sitio.
    /// El instalador lo fija igual al nombre del sitio: así, en una PC con
    /// varios, se identifica a simple vista de cuál es cada uno.
    /// </summary>
    public string AppPool => Sitio;

    /// <summary>
    /// Leaves out the SQL user, both passwords and the first user, so printing or logging the
    /// record never shows credentials.
    /// </summary>
    public override string ToString() =>
        $"DatosInstalacion({Sitio}, {Servidor}, base {Base}, puerto {Puerto})";
}
