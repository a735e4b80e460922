using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Evalúa el estado de cumplimiento de una celda del tablero: una obligación en un periodo.
/// </summary>
/// <remarks>
/// Autocontenido: reglas del SAT (vencimiento), cobertura de la DIOT y el orden de precedencia de
/// los estados. Sin efectos secundarios; el estado se transporta en texto, no sólo en color.
/// </remarks>
public static class EvaluadorDeclaraciones
{
    /// <summary>Texto fijo de aviso en la vista DIOT y en el PDF, con año 2025 incluido.</summary>
    public const string AvisoInicioDiot = "La nueva DIOT empieza en julio de 2025.";

    /// <summary>Primer periodo (ejercicio, mes) en que aplica la DIOT.</summary>
    public static readonly (int Ejercicio, int Periodo) PrimerPeriodoDiot = (2025, 7);

    private static readonly System.Globalization.CultureInfo EsMx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Último día en que puede declararse el periodo. Mensual: día 17 del mes siguiente.
    /// DIOT: último día del mes siguiente. Personas morales: 31 de marzo del ejercicio siguiente.
    /// Físicas: 30 de abril del ejercicio siguiente.
    /// </summary>
    public static DateOnly Vencimiento(FamiliaDeclaracion familia, int ejercicio, int periodo, string rfc)
    {
        switch (familia)
        {
            case FamiliaDeclaracion.Mensual:
            {
                // Periodo must be 1–12 or the DateOnly constructor throws. AddMonths rolls the
                // year over, so December 2024 is due on 17/01/2025.
                var refM = new DateOnly(ejercicio, periodo, 1).AddMonths(1);
                return new DateOnly(refM.Year, refM.Month, 17);
            }
            case FamiliaDeclaracion.Diot:
            {
                var refD = new DateOnly(ejercicio, periodo, 1).AddMonths(1);
                // DIOT for January is due on the last day of February, which is the 28th or the
                // 29th in a leap year.
                return new DateOnly(refD.Year, refD.Month, DateTime.DaysInMonth(refD.Year, refD.Month));
            }
            // Anual and any other family fall here and ignore periodo. Only a 12-character RFC
            // gets 31 March.
            default:
                // El ejercicio en curso no vence: es justo lo que permite el "Aún no vence".
                return rfc.Length == 12
                    ? new DateOnly(ejercicio + 1, 3, 31)
                    : new DateOnly(ejercicio + 1, 4, 30);
        }
    }

    /// <summary>¿El periodo está dentro de la cobertura de la DIOT?</summary>
    public static bool EnCoberturaDiot(int ejercicio, int periodo) =>
        (ejercicio, periodo).CompareTo(PrimerPeriodoDiot) >= 0;

    /// <summary>
    /// Último periodo mensual ya vencido respecto a la fecha dada en hora de México.
    /// </summary>
    public static (int Ejercicio, int Periodo) UltimoMensualVencido(DateOnly hoyMexico)
    {
        // The null-forgiving operator holds because only the DIOT branch can return null.
        return UltimoPeriodoVencido(FamiliaDeclaracion.Mensual, hoyMexico)!.Value;
    }

    /// <summary>
    /// Último periodo de la familia (mensual o DIOT) cuya fecha de vencimiento ya pasó respecto a la
    /// fecha en hora de México. Nulo cuando es DIOT anterior a la cobertura.
    /// </summary>
    public static (int Ejercicio, int Periodo)? UltimoPeriodoVencido(FamiliaDeclaracion familia, DateOnly hoyMexico)
    {
        DateOnly p = new DateOnly(hoyMexico.Year, hoyMexico.Month, 1).AddMonths(-1);
        // The due day itself is not yet overdue, matching the <= in Evaluar. On 10/03, February
        // (due 17/03) is skipped and January is returned.
        while (Vencimiento(familia, p.Year, p.Month, "") >= hoyMexico)
            p = p.AddMonths(-1); // aún no vence: el periodo anterior

        // Coverage is checked only after stepping back, so a due DIOT period before July 2025
        // yields null rather than an earlier period.
        if (familia == FamiliaDeclaracion.Diot && !EnCoberturaDiot(p.Year, p.Month))
            return null;
        return (p.Year, p.Month);
    }

    /// <summary>
    /// Último ejercicio anual cuya fecha de vencimiento ya pasó (moral: 31 de marzo; física: 30 de abril).
    /// </summary>
    public static int? UltimoEjercicioAnualVencido(DateOnly hoyMexico, string rfc)
    {
        int ej = hoyMexico.Year;
        // The current year never qualifies because it falls due next year. On 15/04/2025 with a
        // 12-character RFC, 2025 is skipped and 2024 is returned (due 31/03/2025). The result is
        // never null.
        while (Vencimiento(FamiliaDeclaracion.Anual, ej, 0, rfc) >= hoyMexico)
            ej--; // aún no vence: el ejercicio anterior
        return ej;
    }

    /// <summary>La obligación evaluada que corresponde a la familia.</summary>
    public static ObligacionEvaluada Obligacion(FamiliaDeclaracion f) => (ObligacionEvaluada)f;

    /// <summary>
    /// Evalúa el estado de una celda. Orden de precedencia: estados positivos primero, luego
    /// faltantes.
    /// </summary>
    public static ResultadoCelda Evaluar(EntradaCelda e, DateOnly hoyMexico)
    {
        // La DIOT no existía antes de julio de 2025; no es "sin revisar" sino "no aplica".
        if (e.Familia == FamiliaDeclaracion.Diot && !EnCoberturaDiot(e.Ejercicio, e.Periodo))
            return new ResultadoCelda(EstadoCelda.NoAplica, "No aplica", null);

        // Precedencia: sin declaraciones, la exclusión toma el control del estado de la celda.
        var exclusion = e.Exclusion;
        // The exclusion wins only while there are no declarations. Once one exists, the exclusion
        // is ignored.
        if (exclusion is not null && e.Declaraciones.Count == 0)
            return new ResultadoCelda(
                EstadoCelda.Excluida, "Excluida · " + exclusion.Etiqueta, exclusion.Nota);

        if (!e.TieneObligacionesLeidas)
            return new ResultadoCelda(EstadoCelda.SinConstancia, "Sin constancia",
                "No hay constancia leída: no se sabe qué debe presentar");

        // Sin obligación leída de la familia vigente al cierre del periodo (o sin inicio conocido):
        // no aplica.
        var ultimoDia = e.Familia == FamiliaDeclaracion.Anual
            ? new DateOnly(e.Ejercicio, 12, 31)
            : new DateOnly(e.Ejercicio, e.Periodo, DateTime.DaysInMonth(e.Ejercicio, e.Periodo));
        // An obligation without a start date counts as in force. A start on 15/03/2024 already
        // covers the March 2024 period because it is compared with the last day of the month.
        if (!e.Obligaciones.Any(o => o.Familia == e.Familia
            && (o.FechaInicio is null || o.FechaInicio.Value <= ultimoDia)))
            return new ResultadoCelda(EstadoCelda.NoAplica, "No aplica", null);

        bool tieneDecl = e.Declaraciones.Count > 0;
        var vence = Vencimiento(e.Familia, e.Ejercicio, e.Periodo, e.Rfc);
        // The due date itself still counts as within the term.
        bool enPlazo = hoyMexico <= vence;

        // Sin declaración local y aún antes del vencimiento: abierto.
        if (!tieneDecl && enPlazo)
            return new ResultadoCelda(EstadoCelda.AunNoVence, "Aún no vence", null);

        // Vencido sin declaración local: omisión comprobada sólo si una consulta exitosa ya revisó el
        // periodo después del vencimiento.
        if (!tieneDecl)
        {
            if (e.UltimaConsulta is null)
                return new ResultadoCelda(EstadoCelda.SinRevisar, "Sin revisar", null);
            if (!e.UltimaConsulta.Exito)
            {
                var motivo = string.IsNullOrWhiteSpace(e.UltimaConsulta.Mensaje)
                    ? "Error sin detalle"
                    : e.UltimaConsulta.Mensaje!;
                // El texto de la celda se trunca para caber; el detalle bajo la celda va íntegro.
                var corto = motivo.Length > 60 ? motivo[..60] + "…" : motivo;
                return new ResultadoCelda(EstadoCelda.Fallo, "Falló: " + corto, motivo);
            }
            // The consultation time is converted to the Mexico date so it is compared on the same
            // calendar as hoyMexico.
            var fechaConsulta = DateOnly.FromDateTime(DescargaXML.Core.PortalSat.HoraMexico.DesdeUtc(e.UltimaConsulta.FechaUtc));
            // A consultation on the due day itself proves nothing. Only one strictly after it
            // shows an omission.
            if (fechaConsulta <= vence)
                return new ResultadoCelda(EstadoCelda.SinRevisar, "Sin revisar", null);
            return new ResultadoCelda(EstadoCelda.FaltaDeclarar, "Falta declarar",
                "Consultado el " + fechaConsulta.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ": el SAT no tiene declaración del periodo");
        }

        // Fuera de la DIOT, la declaración más reciente decide si falta el pago.
        string? motivoPago = null;
        string pie = "";
        if (e.Familia != FamiliaDeclaracion.Diot)
        {
            // Take(1) runs before Where, so only the latest declaration is judged. If it is paid,
            // older unpaid ones do not matter and the cell is "En orden". The list therefore holds
            // at most one item.
            var principales = e.Declaraciones
                .OrderByDescending(d => d.FechaPresentacion)
                .ThenByDescending(d => d.Id)
                .Take(1)
                .Where(d => d.EstadoPago == EstadoPagoDeclaracion.SinConfirmar || d.EstadoPago == EstadoPagoDeclaracion.NoPagado)
                .ToList();
            if (principales.Count > 0)
            {
                var faltante = principales.Sum(d => d.ImporteACargo);
                motivoPago = string.Join("; ", principales.Select(d =>
                    $"{d.TipoDeclaracion} {d.NumeroOperacion} del {d.FechaPresentacion:yyyy-MM-dd}: ${d.ImporteACargo.ToString("N2", EsMx)} a cargo, pago " +
                    (d.EstadoPago == EstadoPagoDeclaracion.NoPagado
                        ? "no pagado"
                        : "sin confirmar")));
                // With a zero or negative amount due, the text omits the figure.
                pie = faltante > 0m ? "Falta pago $" + faltante.ToString("N2", EsMx) : "Falta pago";
            }
        }

        if (motivoPago is not null)
        {
            // El periodo manda sobre el estado: mientras no venza, el estado es "Aún no vence" aunque
            // la declaración tenga saldo sin registrar.
            return enPlazo
                ? new ResultadoCelda(EstadoCelda.AunNoVence, "Aún no vence", motivoPago)
                : new ResultadoCelda(EstadoCelda.FaltaPago, pie, motivoPago);
        }
        return new ResultadoCelda(EstadoCelda.EnOrden, "En orden", null);
    }

    /// <summary>Enlace profundo de la celda al detalle.</summary>
    public static string Enlace(int empresaId, FamiliaDeclaracion familia, int ejercicio, int periodo) =>
        $"/Declaraciones/Detalle?empresaId={empresaId}&familia={(int)familia}&ejercicio={ejercicio}&periodo={periodo}";
}
