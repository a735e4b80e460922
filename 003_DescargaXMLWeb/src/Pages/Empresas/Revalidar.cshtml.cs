namespace DescargaXML.Web.Pages.Empresas;

/// <summary>Cómo se ve una corrida en la pantalla. "TerminoConError" cubre los tres finales
/// del Job que no fueron éxito; "SeInterrumpio" es la corrida que quedó en número sin
/// terminar en el registro de terminadas.</summary>
public enum EstadoRevalidacionVista
{
    EnCola,
    EnCurso,
    Terminada,
    /// <summary>
    /// This one value covers three different Job failure endings, so it cannot tell which one
    /// happened.
    /// </summary>
    TerminoConError,
    SeInterrumpio,
}
