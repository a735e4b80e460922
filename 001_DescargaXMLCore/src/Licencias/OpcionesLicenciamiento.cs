namespace DescargaXML.Core.Licencias;

/// <summary>
/// Opciones del cliente de licenciamiento, de la sección
/// <b>Licenciamiento</b> del <c>appsettings.json</c>.
/// </summary>
public sealed class OpcionesLicenciamiento
{
    public const string Seccion = "Licenciamiento";

    /// <summary>
    /// This value stays when the Licenciamiento section sets no UrlServidor.
    /// </summary>
    public string UrlServidor { get; set; } = "https://licencias.example/";
}
