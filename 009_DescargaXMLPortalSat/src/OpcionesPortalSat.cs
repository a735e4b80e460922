namespace DescargaXML.PortalSat;

/// <summary>
/// Opciones del portal del SAT. <c>Visible</c> lanza el navegador con ventana;
/// <c>false</c> usa modo oculto.
/// </summary>
public sealed class OpcionesPortalSat
{
    /// <summary>
    /// Configuration section bound to this class.
    /// </summary>
    public const string Seccion = "PortalSat";

    /// <summary>
    /// Defaults to false, so the browser runs hidden unless configuration enables it.
    /// </summary>
    public bool Visible { get; set; }

    /// <summary>Carpeta persistente del navegador.</summary>
    public string CarpetaNavegador { get; set; } = @"C:\ProgramData\XMLAgent\navegador";

    /// <summary>Tope de espera para intervencion humana en un paso (reCAPTCHA/MFA/imagen/descarga).</summary>
    public int EsperaPasoSegundos { get; set; } = 120;

    public string CarpetaDiagnostico { get; set; } = "";
}
