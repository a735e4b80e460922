namespace DescargaXML.PortalSat;

/// <summary>
/// Auxiliares del flujo de acuses que no necesitan un navegador. Anexan el diagnóstico al
/// mensaje de fallo y detectan el «sin resultados».
/// </summary>
internal static class AyudasContabilidad
{
    // Sufijo que marca un fallo ocurrido sin sesión iniciada.
    internal const string SufijoSinSesion = "; no se inició sesión.";

    /// <summary>
    /// Anexa el diagnóstico al mensaje, separado por un espacio, cuando no está vacío.
    /// </summary>
    public static string ConDiagnostico(string mensaje, string diagnostico)
        => string.IsNullOrWhiteSpace(diagnostico) ? mensaje : mensaje + " " + diagnostico;

    /// <summary>
    /// Arma el mensaje de fallo.
    /// <list type="bullet">
    /// <item>Si <paramref name="enviado"/> es verdadero, sólo se anexa el diagnóstico.</item>
    /// <item>Si no, primero se quita el <see cref="SufijoSinSesion"/> o el punto final. Después se
    /// anexa el diagnóstico y el mensaje termina con <see cref="SufijoSinSesion"/>.</item>
    /// </list>
    /// </summary>
    public static string MensajeDeFallo(string mensaje, string diagnostico, bool enviado)
    {
        // Trimmed first so trailing spaces don't hide the suffix or the final period.
        var mensajeAcotado = mensaje.TrimEnd();
        if (enviado) { return ConDiagnostico(mensajeAcotado, diagnostico); }
        if (mensajeAcotado.EndsWith(SufijoSinSesion, StringComparison.Ordinal))
        {
            // The existing suffix is removed so it is not doubled. For example, "Falló; no se
            // inició sesión." with diagnostic "X" becomes "Falló X; no se inició sesión.".
            mensajeAcotado = mensajeAcotado[..^SufijoSinSesion.Length];
        }
        else if (mensajeAcotado.EndsWith('.')) { mensajeAcotado = mensajeAcotado[..^1]; }
        return ConDiagnostico(mensajeAcotado, diagnostico) + SufijoSinSesion;
    }

    /// <summary>
    /// Reconoce «No se encontraron envíos», «No se encontró información», «No existen datos»,
    /// «no hay…» y «no hubo…». Cualquier otro texto es un mensaje no previsto del portal.
    /// </summary>
    public static bool EsSinResultados(string texto)
    {
        // Blank text is never a "no results" message.
        if (string.IsNullOrWhiteSpace(texto)) { return false; }
        var t = texto.ToLowerInvariant();
        // The partial "no se encontr" matches both "encontraron" and "encontró". Matches can fall
        // anywhere in the text.
        return t.Contains("no se encontr") || t.Contains("sin resultados") || t.Contains("no existen")
               || t.Contains("no hay") || t.Contains("no hubo");
    }
}
