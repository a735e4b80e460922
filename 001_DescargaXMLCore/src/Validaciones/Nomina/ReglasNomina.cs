using System.Globalization;
using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Reportes.Nomina;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>Apoyos comunes de las alertas de nómina: clasificación de renglones, periodos y formato.</summary>
public static class ReglasNomina
{
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Importe en pesos, p. ej. «$1,234.50».</summary>
    public static string Pesos(decimal v) => "$" + v.ToString("N2", EsMx);

    /// <summary>Cantidad sin ceros de sobra, p. ej. «9» o «18.5».</summary>
    public static string Numero(decimal v) => v.ToString("0.##", EsMx);

    public static HallazgoNomina Hallazgo(string clave, ReciboNomina recibo, string detalle,
        IReadOnlyDictionary<string, decimal> cifras)
        => new(clave, recibo.CfdiId, recibo.Uuid, recibo.FechaPago, recibo.Rfc, recibo.Nombre,
               recibo.NumEmpleado, recibo.Neto, detalle, cifras);

    /// <summary>Renglón de «ajuste al neto», reconocido por su concepto.</summary>
    public static bool EsAjusteAlNeto(string? concepto)
    {
        var t = TextoPdf.Plano(concepto ?? "", true);
        return t.Contains("ajuste") && t.Contains("neto");
    }

    /// <summary>Recibo de sueldos y salarios (régimen 02, 03 o 04), no de asimilados.</summary>
    public static bool EsAsalariado(NominaCfdi nomina)
        => CalculadoraNomina.GrupoRegimen(nomina.Empleado?.TipoRegimen!) == CalculadoraNomina.Asalariados;

    /// <summary>Nómina ordinaria (TipoNomina «O»).</summary>
    public static bool EsOrdinaria(NominaCfdi nomina)
        => string.Equals(nomina.TipoNomina?.Trim(), "O", StringComparison.OrdinalIgnoreCase);

    /// <summary>Percepción de horas extra (tipo 019).</summary>
    public static bool EsHorasExtra(PercepcionNomina p) => p.TipoPercepcion.Trim() == "019";

    /// <summary>Pago por día de descanso trabajado: se reconoce por su concepto, fuera del sueldo y las horas extra.</summary>
    public static bool EsDescanso(PercepcionNomina p)
        => p.TipoPercepcion.Trim() is not ("001" or "019")
           && TextoPdf.Plano(p.Concepto ?? "", true).Contains("descanso");

    /// <summary>Domingos del periodo de pago, ambos extremos incluidos; sin periodo, cero.</summary>
    public static int Domingos(NominaCfdi nomina)
    {
        if (nomina.FechaInicialPago is not { } inicio || nomina.FechaFinalPago is not { } fin) return 0;
        var domingos = 0;
        for (var d = inicio.Date; d <= fin.Date; d = d.AddDays(1))
            if (d.DayOfWeek == DayOfWeek.Sunday) domingos++;
        return domingos;
    }

    /// <summary>
    /// Semanas del periodo de pago: sus días naturales (o los pagados si no trae periodo) entre siete,
    /// redondeado y con mínimo de una.
    /// </summary>
    public static int Semanas(NominaCfdi nomina)
    {
        decimal dias = nomina.FechaInicialPago is { } inicio && nomina.FechaFinalPago is { } fin && fin >= inicio
            ? (fin.Date - inicio.Date).Days + 1
            : nomina.NumDiasPagados ?? 0;
        return Math.Max(1, (int)Math.Round(dias / 7m, MidpointRounding.AwayFromZero));
    }

    /// <summary>Sueldo (percepción 001) entre los días pagados; null si no hay sueldo o días.</summary>
    public static decimal? SueldoDiario(NominaCfdi nomina)
    {
        var sueldo = (nomina.Percepciones ?? []).Where(p => p.TipoPercepcion.Trim() == "001").Sum(p => p.Importe);
        return sueldo > 0 && nomina.NumDiasPagados is > 0 ? sueldo / nomina.NumDiasPagados.Value : null;
    }
}
