/*
 * Builds three Spanish MCP prompt texts that script tool calls for a model: a month-close review,
 * a weekly review of the caller's own pending items, and a supplier review. Each method with a
 * period argument first checks it against a precompiled regex. It then derives the year, month or
 * dates the text needs and interpolates them into a raw string template. Armar then appends the
 * shared Reglas block. Rango parses without checks, so it must only run after validation has
 * guaranteed an aaaa or aaaa-mm shape.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Plantillas de flujo del despacho expuestas como prompts de MCP. Cada una arma un texto en
/// español que el cliente entrega al modelo y que le indica qué herramientas llamar y en qué
/// orden. Solo se encadenan herramientas de lectura; cualquier escritura queda para que el
/// usuario la confirme en el chat.
/// </summary>
[McpServerPromptType]
public sealed class PromptsDespachoMcp {
    /// <summary>
    /// Closing rules appended by Armar to every prompt; the raw literal's indentation is removed
    /// relative to the closing quotes, and Armar trims what remains at both ends.
    /// </summary>
    private const string Reglas = """
        Reglas para tu respuesta:
        - Usa las cifras tal como las devuelven las herramientas. No las recalcules ni las sumes por tu cuenta.
        - Cita el periodo y los criterios que devuelve cada herramienta (por ejemplo, pagos y nóminas se ubican por fecha de pago).
        - Incluye los enlaces a la web que traen las respuestas.
        - No propongas ni ejecutes acciones de escritura (comentar_pendiente, posponer_pendiente, atender_pendiente, pedir_documento_portal) sin que el usuario lo confirme antes.
        - Si una herramienta responde "La empresa no existe.", dilo tal cual y no completes datos de esa empresa.
        - Si una respuesta trae cursorSiguiente, pásalo tal cual en la siguiente llamada hasta terminar.
        - Escribe en español y tutea al usuario.
        """;

    /// <summary>
    /// Exactly four digits, a dash and a month 01 to 12, anchored at both ends: "2026-10" passes,
    /// while "2026-1", "2026-13" and "2026-10x" fail.
    /// </summary>
    private static readonly Regex PeriodoMes = new(@"^\d{4}-(0[1-9]|1[0-2])$");
    /// <summary>
    /// Same as PeriodoMes with the month part optional, so only lengths 4 ("2026") and 7
    /// ("2026-10") can pass; Rango relies on that to tell a year from a month.
    /// </summary>
    private static readonly Regex PeriodoAnioOMes = new(@"^\d{4}(-(0[1-9]|1[0-2]))?$");

    [McpServerPrompt(Name = "revision_cierre_mes", Title = "Revisión de cierre de mes")]
    [Description("Revisa el cierre de un mes de una empresa: estatus, validaciones, pendientes abiertos, IVA y documentos vigentes.")]
    public static string RevisionCierreMes(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes a revisar, en formato aaaa-mm, por ejemplo 2026-10.")] string periodo) {
        // Must run before the slicing below: a string shorter than four characters would make
        // periodo[..4] throw a range error instead of this clear message.
        if (!PeriodoMes.IsMatch(periodo)) {
            throw new ArgumentException("El periodo debe tener el formato aaaa-mm, por ejemplo 2026-10.", nameof(periodo));
        }

        // For "2026-10", periodo[..4] is "2026" and periodo[5..] skips the dash to give "10", so
        // ejercicio is 2026 and mes is 10; invariant culture keeps parsing independent of the
        // server locale.
        int ejercicio = int.Parse(periodo[..4], CultureInfo.InvariantCulture);
        int mes = int.Parse(periodo[5..], CultureInfo.InvariantCulture);

        // With $$ interpolation, holes use double braces and single braces stay literal.
        // Dashboard, validation, IVA and document tools get year and month as separate numbers,
        // while listar_pendientes and cruce_contable get the period string as both desde and
        // hasta.
        return Armar($$"""
            Revisa el cierre de {{periodo}} de la empresa {{empresa}} con Control Agent. Sigue estos pasos en orden:

            1. Estatus: llama a `tablero_empresa` con la empresa {{empresa}}, año {{ejercicio}} y mes {{mes}}. Revisa los CFDI y los totales del mes.
            2. Validaciones: llama a `resumen_validaciones` con la empresa {{empresa}}, ejercicio {{ejercicio}} y mes {{mes}}. Por cada clave con hallazgos sin revisar, llama a `hallazgos_validacion` con esa clave, la misma empresa, ejercicio y mes para ver qué CFDI la disparan.
            3. Pendientes abiertos: llama a `listar_pendientes` con la empresa {{empresa}}, desde {{periodo}} y hasta {{periodo}}, sin pospuestos. Para los de severidad alta, llama a `detalle_pendiente`. Si hay un pendiente de tipo CfdiSinContabilizar, llama a `detalle_pendiente` con su id para leer sus comentarios.
            4. Cruce contable: llama a `cruce_contable` con la empresa {{empresa}}, desde {{periodo}} y hasta {{periodo}}, sección resumen. Después llama a `cruce_contable` con la misma empresa y periodo, sección cfdi y estado sin_poliza, y a `cruce_contable` con sección movimientos_sin_uuid. Sigue el cursorSiguiente hasta terminar. Cruza lo que devuelvan con los comentarios del pendiente CfdiSinContabilizar del paso 3: lo que esos comentarios explican queda justificado; lo demás se presenta como pendiente de asociar. El cruce no empareja CFDI con movimientos: un movimiento sin UUID puede ser una operación real sin CFDI.
            5. IVA del mes: llama a `reporte_iva` y a `determinacion_iva` con la empresa {{empresa}}, año {{ejercicio}} y mes {{mes}}. Presenta lo que devuelvan.
            6. Documentos vigentes: llama a `constancia`, `opinion_sat` y `opinion_imss` con la empresa {{empresa}}, año {{ejercicio}} y mes {{mes}}, y a `declaraciones` con la empresa {{empresa}}, familia mensual, año {{ejercicio}} y mes {{mes}}.

            Al final, da un resumen de lo que falta para cerrar {{periodo}}: pendientes abiertos, validaciones sin revisar, CFDI sin póliza y movimientos sin UUID por asociar, IVA por revisar y documentos faltantes o vencidos, cada uno con su enlace a la web.
            """);
    }

    [McpServerPrompt(Name = "mi_semana_despacho", Title = "Mi semana en el Despacho")]
    [Description("Reúne tus pendientes del Despacho: vencidos y los que vencen pronto, agrupados por empresa y severidad.")]
    public static string MiSemanaDespacho() {
        // Not interpolated: nothing here depends on the current date, so the model itself must
        // work out which items fall within the next seven days.
        return Armar("""
            Revisa tu semana en el Despacho con Control Agent. Sigue estos pasos en orden:

            1. Pendientes vencidos: llama a `listar_pendientes` con alcance mios y vencidos en true. Si trae cursorSiguiente, sigue hasta terminar.
            2. Pendientes abiertos: llama de nuevo a `listar_pendientes` con alcance mios, sin pospuestos y sin resueltos. Sigue el cursorSiguiente hasta terminar.
            3. Revisa el vencimiento de cada uno: primero los vencidos y después los que vencen en los próximos 7 días a partir de hoy.
            4. Para los de severidad alta y para los vencidos, llama a `detalle_pendiente` con su id para ver el motivo.
            5. Agrupa lo que encontraste por empresa y, dentro de cada una, por severidad (alta, media y baja).

            Al final, da una lista corta de lo que vence primero, con empresa, periodo, motivo y enlace a la web. Los pospuestos no entran en esta revisión; si el usuario los quiere, dilo y repite la consulta incluyéndolos. Si el usuario quiere actuar sobre un pendiente, pregúntale antes de llamar a `comentar_pendiente`, `posponer_pendiente` o `atender_pendiente`.
            """);
    }

    [McpServerPrompt(Name = "revision_proveedores", Title = "Revisión de proveedores")]
    [Description("Revisa los proveedores de una empresa en un periodo: lista 69-B, CFDI cancelados y CFDI sin contabilizar.")]
    public static string RevisionProveedores(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Periodo: un año (aaaa, por ejemplo 2026) o un mes (aaaa-mm, por ejemplo 2026-10).")] string periodo) {
        // Checked before Rango, whose length test and slicing assume the period is exactly "aaaa"
        // or "aaaa-mm".
        if (!PeriodoAnioOMes.IsMatch(periodo)) {
            throw new ArgumentException("El periodo debe ser un año (aaaa) o un mes (aaaa-mm), por ejemplo 2026 o 2026-10.", nameof(periodo));
        }

        // For "2026" the range is 2026-01-01 to 2026-12-31; for "2026-02" it is 2026-02-01 to
        // 2026-02-28.
        var (desde, hasta) = Rango(periodo);
        // buscar_cfdi receives full ISO dates, while listar_pendientes receives month bounds; for
        // the year "2026" those are "2026-01" and "2026-12", and for a single month both equal
        // that month.
        string desdeIso = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string hastaIso = hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string desdeMes = desde.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        string hastaMes = hasta.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        return Armar($$"""
            Revisa los proveedores de la empresa {{empresa}} en el periodo {{periodo}} con Control Agent. Sigue estos pasos en orden:

            1. Lista 69-B: llama a `proveedores_efos` con la empresa {{empresa}}. Esa lista no depende del periodo: di a qué fecha corresponde la información que devuelve. Sin histórico solo salen los proveedores vigentes en la lista.
            2. CFDI cancelados: llama a `buscar_cfdi` con la empresa {{empresa}}, sentido recibidos, estatus cancelados, desde {{desdeIso}} y hasta {{hastaIso}}.
            3. CFDI sin contabilizar: llama a `listar_pendientes` con la empresa {{empresa}}, tipos CfdiSinContabilizar, desde {{desdeMes}} y hasta {{hastaMes}}.
            4. Para revisar un proveedor de los pasos anteriores, llama a `buscar_cfdi` con su RFC como contraparte y a `detalle_cfdi` con el UUID de uno de sus CFDI.

            Al final, da una lista por proveedor: nombre o RFC, por qué aparece (lista 69-B, CFDI cancelados o CFDI sin contabilizar), los importes tal como los dan las herramientas y el enlace a la web. Si en un punto no hay nada, dilo.
            """);
    }

    /// <summary>
    /// Primer y último día del periodo: un año (aaaa) o un mes (aaaa-mm).
    /// </summary>
    private static (DateOnly Desde, DateOnly Hasta) Rango(string periodo) {
        // A four-character period is a whole year; any other valid period here has seven
        // characters and is handled as aaaa-mm below.
        if (periodo.Length == 4) {
            int anio = int.Parse(periodo, CultureInfo.InvariantCulture);
            return (new DateOnly(anio, 1, 1), new DateOnly(anio, 12, 31));
        }

        // periodo[5..] skips the dash at index 4, so "2024-02" yields ejercicio 2024 and mes 2.
        int ejercicio = int.Parse(periodo[..4], CultureInfo.InvariantCulture);
        int mes = int.Parse(periodo[5..], CultureInfo.InvariantCulture);
        // DaysInMonth supplies the last day, including leap years: "2024-02" ends on 2024-02-29
        // and "2026-02" ends on 2026-02-28.
        return (new DateOnly(ejercicio, mes, 1), new DateOnly(ejercicio, mes, DateTime.DaysInMonth(ejercicio, mes)));
    }

    /// <summary>
    /// Single exit point for every prompt method, so a change to the shared rules applies to all
    /// prompts at once.
    /// </summary>
    private static string Armar(string cuerpo) {
        // Trimming both parts leaves exactly one blank line between the prompt body and the rules,
        // whatever leading or trailing whitespace the templates carry.
        return cuerpo.Trim() + "\n\n" + Reglas.Trim();
    }
}
