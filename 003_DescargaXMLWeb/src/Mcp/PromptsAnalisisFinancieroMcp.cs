/*
 * Exposes an MCP prompt that validates a company id, a month range and a comparison mode. It then
 * returns text telling the model to follow the guia_analisis_financiero tool with those values.
 * Invalid input is reported as an MCP invalid-params error instead of producing a prompt.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>Prompt del análisis financiero: siembra el contexto y señala el método en vez de copiarlo.</summary>
[McpServerPromptType]
public sealed class PromptsAnalisisFinancieroMcp
{
    /// <summary>
    /// Accepts only a four-digit year and a two-digit month from 01 to 12, such as 2026-04; 2026-13
    /// and 2026-4 fail.
    /// </summary>
    private static readonly Regex Mes = new(@"^\d{4}-(0[1-9]|1[0-2])$");

    /// <summary>Reglas comunes a todos los prompts del servidor.</summary>
    private const string Reglas = """
        Reglas para tu respuesta:
        - Usa las cifras tal como las devuelven las herramientas. No las recalcules ni las sumes por tu cuenta.
        - Si una herramienta responde "La empresa no existe.", dilo tal cual y no completes datos de esa empresa.
        - Escribe en español y tutea al contador.
        """;

    [McpServerPrompt(Name = "analisis_financiero", Title = "Análisis financiero")]
    [Description("Arranca el análisis financiero de una empresa en un periodo: estados, revisión contable y situación fiscal, con el método de guia_analisis_financiero.")]
    public static string AnalisisFinanciero(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial del periodo, aaaa-mm, por ejemplo 2026-04.")] string desde,
        [Description("Mes final del periodo, aaaa-mm, incluido, por ejemplo 2026-04.")] string hasta,
        [Description("Comparativo: ninguno, anio_anterior o explicito. Opcional; por omisión, ninguno.")]
        string? comparativo = null)
    {
        if (!Mes.IsMatch(desde))
            throw Invalido("El mes inicial debe tener el formato aaaa-mm, por ejemplo 2026-04.");
        if (!Mes.IsMatch(hasta))
            throw Invalido("El mes final debe tener el formato aaaa-mm, por ejemplo 2026-04.");
        // Both values are fixed-width yyyy-mm, so ordinal order is chronological. Comparing
        // 2026-03 with 2026-04 is negative and passes, and equal months are allowed.
        if (string.CompareOrdinal(desde, hasta) > 0)
            throw Invalido($"El mes final no puede ser anterior al mes inicial (desde {desde}, hasta {hasta}). Corrige el rango.");

        // Null means ninguno, and trimming plus lowercasing let " Anio_Anterior " match. Any other
        // value throws instead of falling back to a default.
        var comparativoNormalizado = (comparativo ?? "ninguno").Trim().ToLowerInvariant();
        string instruccionComparativo = comparativoNormalizado switch
        {
            "ninguno" => "Sin comparativo.",
            "anio_anterior" => "Con comparativo del mismo periodo del año anterior (comparativo anio_anterior).",
            "explicito" => "Con comparativo explícito: antes de llamar a estados_financieros, pregúntale al contador el rango del comparativo (desde_comp y hasta_comp).",
            _ => throw Invalido("El comparativo debe ser ninguno, anio_anterior o explicito."),
        };

        // The invariant culture keeps the number's text independent of the server's culture.
        var id = empresa.ToString(CultureInfo.InvariantCulture);
        return $"""
            Haz el análisis financiero de la empresa {id} con Control Agent, por el periodo de {desde} a {hasta}.

            Antes de empezar, lee la herramienta `guia_analisis_financiero` y sigue sus pasos para esta empresa y este periodo. Usa desde {desde} y hasta {hasta} en cada herramienta que pida periodo. {instruccionComparativo}

            {Reglas}
            """;
    }

    /// <summary>
    /// Returned rather than thrown, so call sites can throw it directly, including inside the
    /// switch arm above.
    /// </summary>
    private static McpProtocolException Invalido(string mensaje) => new(mensaje, McpErrorCode.InvalidParams);
}
