/*
 * Exposes an MCP prompt for bookkeeping a company over one to three calendar months. It validates
 * both months, defaults the end month to the start and checks order, then checks length through
 * MesesEntre. It returns step-by-step instructions naming the server's tools with the validated
 * values. Any invalid argument raises an MCP invalid-params error.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Prompt de la contabilización: siembra el contexto y señala el método en vez de copiarlo.
/// </summary>
[McpServerPromptType]
public sealed class PromptsContabilizacionMcp
{
    /// <summary>
    /// Same yyyy-mm shape as the financial-analysis prompt: only months 01 to 12 match.
    /// </summary>
    private static readonly Regex Mes = new(@"^\d{4}-(0[1-9]|1[0-2])$");
    private const int MaximoMeses = 3;

    /// <summary>Reglas comunes a todos los prompts del servidor.</summary>
    private const string Reglas = """
        Reglas para tu respuesta:
        - Usa las cifras tal como las devuelven las herramientas. No las recalcules ni las sumes por tu cuenta.
        - Si una herramienta responde "La empresa no existe.", dilo tal cual y no completes datos de esa empresa.
        - Escribe en español y tutea al contador.
        """;

    [McpServerPrompt(Name = "contabilizar_periodo", Title = "Contabilizar un periodo")]
    [Description("Arranca la contabilización de una empresa en uno a tres meses: pendientes, estados de cuenta, cuentas propuestas, vista previa y TXT para CONTPAQi, con el método de las instrucciones del servidor.")]
    public static string ContabilizarPeriodo(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial del periodo, aaaa-mm, por ejemplo 2026-03.")] string mes,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mismo mes. Entre los dos, como máximo 3 meses.")]
        string? hasta = null)
    {
        if (!Mes.IsMatch(mes))
            throw Invalido("El mes debe tener el formato aaaa-mm, por ejemplo 2026-03.");
        // A null, empty or blank hasta makes a single-month period; otherwise hasta is trimmed
        // before validation, while mes is not trimmed.
        var fin = string.IsNullOrWhiteSpace(hasta) ? mes : hasta.Trim();
        if (!Mes.IsMatch(fin))
            throw Invalido("El mes final debe tener el formato aaaa-mm, por ejemplo 2026-03.");
        // Ordinal comparison is chronological because both values are fixed-width yyyy-mm.
        if (string.CompareOrdinal(mes, fin) > 0)
            throw Invalido($"El mes final no puede ser anterior al mes inicial (desde {mes}, hasta {fin}). Corrige el rango.");
        // The count includes both ends: 2026-03 to 2026-05 is 3 and passes, while 2026-03 to
        // 2026-06 is 4 and is rejected.
        var meses = MesesEntre(mes, fin);
        if (meses > MaximoMeses)
            throw Invalido($"El periodo puede tener como máximo {MaximoMeses} meses; desde {mes} hasta {fin} son {meses}. Acórtalo.");

        // The invariant culture keeps the id's text independent of the server's culture.
        var id = empresa.ToString(CultureInfo.InvariantCulture);
        return $"""
            Contabiliza con Control Agent la empresa {id}, periodo de {mes} a {fin}.

            Sigue el método de contabilización de las instrucciones del servidor, en 6 pasos:
            1. Lista lo pendiente con `por_contabilizar` (empresa {id}, desde {mes} y hasta {fin}).
            2. Si hay terceros nuevos (RFC que no están en el padrón), dalos de alta por pasos con `altas_por_hacer`. Primero las cuentas: muestra cada subcuenta propuesta con código y nombre, genera el TXT con `generar_altas_txt` (paso cuentas) solo con la confirmación del contador y espera a que lo importe. Después el padrón (paso padron), también con su confirmación y espera a que lo importe. Un paso no se genera mientras el anterior no esté en la contabilidad.
            3. Pídele al usuario el estado de cuenta de cada banco del periodo y concíliarlo con `conciliar_estado_cuenta`. Si no lo tiene, muestra el menú de `bancos_empresa`: el usuario elige el banco de cada pago.
            4. Usa el precedente cuando existe. Lo marcado "parecido" necesita visto bueno expreso del contador. Para lo que no tiene historial, propón cuentas de `catalogo_cuentas` con su razón, en una tabla para el visto bueno del contador (siempre código y nombre); esas cuentas van con origen ia. Si el contador prefiere otra cuenta, que diga exactamente cuál.
            5. Haz `vista_previa_polizas` y genera el TXT con `generar_polizas_txt` solo con su confirmación.
            6. Después de que importe el TXT, vuelve a listar con `por_contabilizar` para confirmar que ya tienen póliza.

            Los faltantes nunca se suponen: dilos al contador, que decide si da el dato, acota o deja la póliza fuera. Si la empresa tiene varias contabilidades y una respuesta pide elegir base, pregunta cuál.

            {Reglas}
            """;
    }

    /// <summary>Meses naturales de desde a hasta (los dos ya validados como aaaa-mm y en orden).</summary>
    private static int MesesEntre(string desde, string hasta)
    {
        // Turns a month into a running count of year times 12 plus month, so 2025-12 gives 24312
        // and 2026-01 gives 24313.
        int indice(string mes) => int.Parse(mes[..4], CultureInfo.InvariantCulture) * 12 +
            int.Parse(mes[5..], CultureInfo.InvariantCulture);
        // Adding one counts the start month, so the year-end span 2025-12 to 2026-01 gives 24313 -
        // 24312 + 1 = 2.
        return indice(hasta) - indice(desde) + 1;
    }

    /// <summary>
    /// Returned rather than thrown, so each call site throws it with its own message.
    /// </summary>
    private static McpProtocolException Invalido(string mensaje) => new(mensaje, McpErrorCode.InvalidParams);
}
