namespace DescargaXML.Web.Pages.ContabilidadElectronica;

/// <summary>
/// Resumen corto del mensaje de un intento ante el portal del SAT, para mostrarlo en una columna: corta
/// antes de los marcadores de diagnóstico y recorta a 80 caracteres.
/// </summary>
public static class ResumenIntento
{
    private const int Maximo = 80;

    /// <summary>Resumen del mensaje: hasta el primer marcador de diagnóstico, recortado a 80 caracteres.</summary>
    public static string? Corto(string? mensaje)
    {
        if (string.IsNullOrWhiteSpace(mensaje)) return null;
        var mensajeSinDiagnostico = mensaje;
        // Each marker is cut at its first occurrence, in this order, so text after either marker
        // never reaches the summary.
        foreach (var marcador in new[] { " (diagnóstico:", " Mensaje del SAT:" })
        {
            var corte = mensajeSinDiagnostico.IndexOf(marcador, StringComparison.Ordinal);
            if (corte >= 0) mensajeSinDiagnostico = mensajeSinDiagnostico[..corte];
        }
        var texto = mensajeSinDiagnostico.Trim();
        // A longer text keeps 79 characters plus "…", so the result is exactly 80 characters. A
        // 100-character message ends up as 79 plus the ellipsis.
        return texto.Length <= Maximo ? texto : string.Concat(texto.AsSpan(0, Maximo - 1), "…");
    }

    /// <summary>Indica si el resumen omite parte del mensaje.</summary>
    public static bool TieneDetalle(string? mensaje)
    {
        var resumen = Corto(mensaje);
        // The comparison is against the trimmed original, so surrounding spaces alone do not count
        // as detail. The message is non-null here because Corto returned non-null.
        return resumen is not null && resumen != mensaje!.Trim();
    }
}
