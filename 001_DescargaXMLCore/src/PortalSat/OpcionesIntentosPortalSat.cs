namespace DescargaXML.Core.PortalSat;

/// <summary>Parámetros de la sección <c>PortalSat</c> en appsettings.json.</summary>
public sealed class OpcionesIntentosPortalSat
{
    /// <summary>
    /// If the section omits the pause, it stays at 120 s (two minutes).
    /// </summary>
    public const string Seccion = "PortalSat";

    /// <summary>Pausa, en segundos, entre una empresa y la siguiente.</summary>
    public int PausaEntreEmpresasSegundos { get; set; } = 120;
}
