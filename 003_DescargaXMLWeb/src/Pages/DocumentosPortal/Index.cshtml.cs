namespace DescargaXML.Web.Pages.DocumentosPortal;

public enum TonoCelda { Ok, Error, Alerta, Neutro, Proceso }

/// <summary>
/// NoEvaluada only means the cache has nothing calculated yet. It does not say whether the
/// obligation applies.
/// </summary>
public enum TipoCelda
{
    /// <summary>Hay documento (archivo guardado o registro descargado por el portal).</summary>
    Documento,

    /// <summary>La obligación está declarada pero la ventana del mes no abrió.</summary>
    Vivo,

    /// <summary>La obligación toca y la fecha ya pasó, pero no hay documento.</summary>
    SinDocumento,

    /// <summary>La obligación aún no toca en ese mes.</summary>
    Futura,

    /// <summary>Falta evaluar la obligación (todavía no hay cálculo en cache).</summary>
    NoEvaluada,
}
