using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// Cálculos deterministas de Contabilidad electrónica. No toca red, reloj del
/// sistema, base de datos ni disco: dependen solo de las entradas.
/// </summary>
public static class EvaluadorContabilidadElectronica
{
    /// <summary>
    /// Allows surrounding spaces and a one- or two-digit month. The 1..13 range is checked after
    /// parsing, so "2024-00" and "2024-14" match here but are rejected later.
    /// </summary>
    private static readonly Regex PeriodoRegex = new(
        @"^\s*([0-9]{4})-([0-9]{1,2})\s*$",
        RegexOptions.Compiled);

    /// <summary>Persona moral = RFC de 12 caracteres; el resto, persona física.</summary>
    public static bool EsPersonaMoral(string rfc)
        => rfc.Trim().Length == 12;

    /// <summary>
    /// Fecha límite de envío de un periodo. Mensual: día 3 (PM) o 5 del segundo mes
    /// siguiente; se recorre al lunes si cae en fin de semana. El cierre
    /// (periodo 13) vence el 20 de abril (PM) o el 22 de mayo del ejercicio siguiente.
    /// </summary>
    public static DateOnly Vencimiento(int ejercicio, int periodo, string rfc)
    {
        var pm = EsPersonaMoral(rfc);
        DateOnly limite;
        // Period 13 is the annual closing. It is always due in the following year, so the month
        // arithmetic below does not apply to it.
        if (periodo == 13)
        {
            limite = new DateOnly(ejercicio + 1, pm ? 4 : 5, pm ? 20 : 22);
        }
        else
        {
            // The deadline falls in the second month after the period. Period 11 of 2024 gives
            // month 13, which rolls over to January 2025, and period 12 gives February 2025.
            var mes = periodo + 2;
            var anio = ejercicio;
            if (mes > 12)
            {
                mes -= 12;
                anio++;
            }

            // Day 3 for a 12-character RFC, day 5 otherwise. Period 3 of 2024 for a 13-character
            // RFC gives 5 May 2024.
            limite = new DateOnly(anio, mes, pm ? 3 : 5);
        }

        // Only weekends shift the deadline: Sunday moves 1 day, Saturday 2. Holidays are not taken
        // into account.
        return limite.DayOfWeek switch
        {
            DayOfWeek.Sunday => limite.AddDays(1),
            DayOfWeek.Saturday => limite.AddDays(2),
            _ => limite,
        };
    }

    /// <summary>
    /// Último periodo mensual ya vencido a la fecha estimada <paramref name="hoy"/>.
    /// Contempla cruce de ejercicio: en enero solo están vencidos periodos del año
    /// anterior. Null cuando ninguno de los últimos 15 meses ha vencido.
    /// </summary>
    public static (int Ejercicio, int Periodo)? UltimoPeriodoMensualVencido(DateOnly hoy, string rfc)
    {
        // The current month and the one before it are never overdue, because their deadlines are
        // still ahead. On 10 Jan 2025 with a 12-character RFC, 2025-1 and 2024-12 fail, and
        // 2024-11 (due Fri 3 Jan 2025) is returned.
        var ejercicio = hoy.Year;
        var periodo = hoy.Month;
        for (var i = 0; i < 15; i++)
        {
            if (PeriodoMensualVencido(ejercicio, periodo, hoy, rfc))
            {
                return (ejercicio, periodo);
            }

            // Steps back one month. After January it moves to December of the previous year.
            periodo--;
            if (periodo == 0)
            {
                periodo = 12;
                ejercicio--;
            }
        }

        return null;
    }

    /// <summary>
    /// Strictly after the deadline, so on the deadline day itself the period is not yet overdue.
    /// </summary>
    public static bool PeriodoMensualVencido(int ejercicio, int periodo, DateOnly hoy, string rfc)
        => hoy > Vencimiento(ejercicio, periodo, rfc);

    /// <summary>
    /// Dispatcher: si <paramref name="periodo"/> es el cierre (13) delega en
    /// <see cref="CierreVencido"/>; en caso contrario evalúa el mes normal.
    /// </summary>
    public static bool PeriodoVencido(int ejercicio, int periodo, DateOnly hoy, string rfc)
        => periodo == 13
            ? CierreVencido(ejercicio, hoy, rfc)
            : PeriodoMensualVencido(ejercicio, periodo, hoy, rfc);

    /// <summary>
    /// Uses the same strict comparison, against the closing deadline.
    /// </summary>
    public static bool CierreVencido(int ejercicio, DateOnly hoy, string rfc)
        => hoy > Vencimiento(ejercicio, 13, rfc);

    /// <summary>
    /// Check order matters. "auxiliar" needs "folio" or "cuenta" to pick a type, and without either
    /// it falls through to Otro. Accents are removed first, so "Catálogo" and "Póliza" match.
    /// </summary>
    public static TipoArchivoContabilidad TipoDesdeTexto(string texto)
    {
        var t = SinAcentos(texto ?? "").ToLowerInvariant();
        if (t.Contains("catalogo"))
        {
            return TipoArchivoContabilidad.Catalogo;
        }

        if (t.Contains("balanza"))
        {
            return TipoArchivoContabilidad.Balanza;
        }

        if (t.Contains("auxiliar") && t.Contains("folio"))
        {
            return TipoArchivoContabilidad.AuxiliarFolios;
        }

        if (t.Contains("auxiliar") && t.Contains("cuenta"))
        {
            return TipoArchivoContabilidad.AuxiliarCuentas;
        }

        if (t.Contains("poliza"))
        {
            return TipoArchivoContabilidad.Polizas;
        }

        return TipoArchivoContabilidad.Otro;
    }

    /// <summary>
    /// "rechaz" is tested before "acept", so text containing both counts as rejected. Only Otro
    /// returns the trimmed raw text to persist.
    /// </summary>
    public static (EstatusEnvioContabilidad Estatus, string Persistido) EstatusDesdeTexto(string texto)
    {
        texto ??= "";
        var t = SinAcentos(texto).ToLowerInvariant();
        if (t.Contains("rechaz"))
        {
            return (EstatusEnvioContabilidad.Rechazado, null);
        }

        if (t.Contains("acept"))
        {
            return (EstatusEnvioContabilidad.Aceptado, null);
        }

        if (t.Contains("recib"))
        {
            return (EstatusEnvioContabilidad.Recibido, null);
        }

        return (EstatusEnvioContabilidad.Otro, texto.Trim());
    }

    /// <summary>"YYYY-M" (1..13) o null si no cabe en el ejercicio.</summary>
    public static (int Ejercicio, int Periodo)? PeriodoDesdeTexto(string texto)
    {
        var m = PeriodoRegex.Match(texto ?? "");
        if (!m.Success)
        {
            return null;
        }

        // The regex guarantees digits, so Parse cannot fail here.
        var periodo = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return periodo < 1 || periodo > 13
            ? null
            : (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), periodo);
    }

    /// <summary>"N" / "C" / null ("Normal" / "Complementaria …", sin acentos).</summary>
    public static string TipoEnvioDesdeTexto(string texto)
    {
        // Only the start is compared, so "Complementaria 2" still gives "C". Any other text gives
        // null.
        var t = SinAcentos(texto ?? "").Trim().ToLowerInvariant();
        return t.StartsWith("normal") ? "N" : t.StartsWith("complementaria") ? "C" : null;
    }

    /// <summary>
    /// Comprobante nuevo → se baja; si <paramref name="yaExiste"/>, no.
    /// </summary>
    public static bool DebeBajarRecepcion(bool yaExiste) => !yaExiste;

    /// <summary>
    /// Bajar el procesamiento solo si el envío ya no está en Recibido y no hay
    /// uno guardado o el guardado tiene otro estatus.
    /// </summary>
    public static bool DebeBajarProcesamiento(EstatusEnvioContabilidad estatus, EstatusEnvioContabilidad? estatusDelGuardado)
        => estatus != EstatusEnvioContabilidad.Recibido
            && (estatusDelGuardado == null || estatusDelGuardado != estatus);

    /// <summary>
    /// Nombre del acuse descargado: RFC, periodo, clave del tipo de archivo,
    /// folio y tipo de acuse.
    /// </summary>
    public static string NombreArchivo(string rfc, int ejercicio, int periodo, TipoArchivoContabilidad tipo, string folio, TipoAcuseContabilidad acuse) =>
        $"{rfc}_{ejercicio}-{periodo:00}_{Clave(tipo)}_{folio}_{(acuse == TipoAcuseContabilidad.Recepcion ? "AR" : "APA")}.pdf";

    /// <summary>
    /// Key used in file names. A Balanza processing acknowledgment for period 3 of 2024 is named
    /// "{rfc}_2024-03_B_{folio}_APA.pdf". Any acknowledgment other than Recepcion gets "APA".
    /// </summary>
    private static string Clave(TipoArchivoContabilidad tipo) => tipo switch
    {
        TipoArchivoContabilidad.Catalogo => "CT",
        TipoArchivoContabilidad.Balanza => "B",
        TipoArchivoContabilidad.Polizas => "PL",
        TipoArchivoContabilidad.AuxiliarFolios => "XF",
        TipoArchivoContabilidad.AuxiliarCuentas => "XC",
        _ => "OT",
    };

    /// <summary>
    /// FormD splits an accented letter into its base letter plus a combining mark. Dropping the
    /// marks turns "Póliza" into "Poliza", and the result is then recomposed.
    /// </summary>
    private static string SinAcentos(string texto)
    {
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
