using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>
/// Agregacion del reporte analitico de nomina. Se aplica sobre los
/// pares recibo/nomina ya proyectados, de modo que el nombre del empleado y
/// la fecha de pago salen del mismo criterio en todas las vistas. Las tres
/// vistas —empleado, concepto y detalle— se calculan juntas sobre los mismos
/// recibos y comparten los mismos totales.
/// </summary>
public static class CalculadoraNomina
{
    public const string Percepciones = "Percepciones";
    public const string Deducciones = "Deducciones";
    public const string OtrosPagos = "Otros pagos";

    public const string Asalariados = "Asalariados";
    public const string Asimilados = "Asimilados";
    public const string OtrosRegimenes = "Otros";

    /// <summary>
    /// Segmenta el reporte por la forma en que tributa el trabajador. Los
    /// reportes suelen interesar por tipo de empleado y no por el RFC del
    /// colaborador, de modo que el regimen permite separar la nomina
    /// asalariada de los asimilados sin mirar uno por uno.
    /// </summary>
    public static string GrupoRegimen(string tipoRegimen)
    {
        // A null code falls through to Otros, and surrounding spaces are trimmed, so " 02" still
        // maps to Asalariados.
        return tipoRegimen?.Trim() switch
        {
            "02" or "03" or "04" => Asalariados,
            "05" or "06" or "07" or "08" or "09" or "10" or "11" => Asimilados,
            _ => OtrosRegimenes,
        };
    }

    /// <summary>
    /// <paramref name="tipoNomina"/> limita el reporte a una sola nomina; null
    /// mezcla las que se tienen cargadas.
    /// </summary>
    public static ResultadoNomina Calcular(
        IReadOnlyList<(CfdiDescargado Recibo, NominaCfdi Nomina)> recibos,
        string? tipoNomina = null)
    {
        // A non-null filter is an exact, case-sensitive match. Null keeps every receipt.
        var datos = recibos
            .Where(r => tipoNomina == null || r.Nomina.TipoNomina == tipoNomina)
            .ToList();

        // All three views read the same filtered list, which keeps their totals consistent.
        var porEmpleado = CalcularPorEmpleado(datos);
        var porConcepto = CalcularPorConcepto(datos);
        var detalle = CalcularDetalle(datos);

        // The overall summary is summed from the per-employee rows rather than from the receipts
        // directly, so it always matches their column totals.
        var resumen = ResumenNomina.Sumar(porEmpleado.Select(f => f.Resumen));
        return new ResultadoNomina(porEmpleado, porConcepto, detalle, resumen);
    }

    private static IReadOnlyList<FilaEmpleadoNomina> CalcularPorEmpleado(
        IReadOnlyList<(CfdiDescargado Recibo, NominaCfdi Nomina)> recibos)
    {
        // The key includes the regime group, so an RFC paid both as salaried and as assimilated
        // yields two rows, one per group.
        return recibos
            .GroupBy(r => (r.Recibo.RfcReceptor, GrupoRegimen(r.Nomina.Empleado.TipoRegimen)))
            .Select(f =>
            {
                var recibosEmpleado = f.Select(r => r.Nomina).ToList();
                return new FilaEmpleadoNomina(
                    f.Key.Item1,
                    // Un mismo RFC puede haber timbrado bajo razones sociales
                    // distintas; se conserva la mas frecuente en vez de la
                    // ultima que paso por la consulta.
                    MasFrecuente(f.Select(r => r.Recibo.NombreReceptor)) ?? "",
                    MasFrecuente(f.Select(r => r.Nomina.Empleado.NumEmpleado)),
                    ResumenNomina.Sumar(recibosEmpleado.Select(ResumenDe)),
                    f.Key.Item2,
                    MasFrecuente(f.Select(r => r.Nomina.RegistroPatronal)));
            })
            // El trabajador se presenta en su grupo; dentro de el se ordena
            // por nombre y despues por RFC.
            .OrderBy(f => Array.IndexOf(OrdenGrupos, f.Grupo))
            .ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Rfc, StringComparer.Ordinal)
            .ToList();
    }

    private static IReadOnlyList<FilaConceptoNomina> CalcularPorConcepto(
        IReadOnlyList<(CfdiDescargado Recibo, NominaCfdi Nomina)> recibos)
    {
        // Cada recibo aporta una fila por concepto, con el mismo RfcEmpleado/IdCfdi
        // que la vista por empleado, de modo que los importes por concepto y los
        // totales por trabajador cuadran porque salen de la misma fila.
        var filas = new List<(string Seccion, string Tipo, string Concepto, string Rfc, int IdCfdi,
            decimal Gravado, decimal Exento, decimal Importe)>();

        foreach (var (recibo, nomina) in recibos)
        {
            foreach (var p in nomina.Percepciones)
                filas.Add((Percepciones, p.TipoPercepcion, p.Concepto, recibo.RfcReceptor, recibo.Id,
                    p.ImporteGravado, p.ImporteExento, p.Importe));

            // Deductions and other payments carry zero taxable and exempt amounts, so those
            // concept columns only sum perceptions.
            foreach (var d in nomina.Deducciones)
                filas.Add((Deducciones, d.TipoDeduccion, d.Concepto, recibo.RfcReceptor, recibo.Id,
                    0m, 0m, d.Importe));

            foreach (var o in nomina.OtrosPagos)
                filas.Add((OtrosPagos, o.TipoOtroPago, o.Concepto, recibo.RfcReceptor, recibo.Id,
                    0m, 0m, o.Importe));
        }

        // GrupoRegimen and the section constants only produce values in these arrays, so IndexOf
        // never returns -1 here.
        string[] orden = [Percepciones, Deducciones, OtrosPagos];
        return filas
            .GroupBy(f => (f.Seccion, f.Tipo))
            .OrderBy(f => Array.IndexOf(orden, f.Key.Seccion))
            .ThenBy(f => f.Key.Tipo, StringComparer.Ordinal)
            .Select(f => new FilaConceptoNomina(
                f.Key.Seccion, f.Key.Tipo,
                MasFrecuente(f.Select(c => c.Concepto)) ?? "",
                f.Select(c => c.Rfc).Distinct(StringComparer.Ordinal).Count(),
                f.Select(c => c.IdCfdi).Distinct().Count(),
                f.Sum(c => c.Gravado),
                f.Sum(c => c.Exento),
                f.Sum(c => c.Importe)))
            .ToList();
    }

    /// <summary>
    /// One row per line item, kept in receipt order with no grouping or sorting.
    /// </summary>
    private static IReadOnlyList<FilaDetalleNomina> CalcularDetalle(
        IReadOnlyList<(CfdiDescargado Recibo, NominaCfdi Nomina)> recibos)
    {
        var filas = new List<FilaDetalleNomina>();

        foreach (var (recibo, nomina) in recibos)
        {
            // Falls back to the receipt's own date when the payroll has no payment date.
            var fecha = nomina.FechaPago ?? recibo.FechaFlujo();
            var nombre = recibo.NombreReceptor ?? "";
            var grupo = GrupoRegimen(nomina.Empleado.TipoRegimen);

            void Fila(string seccion, string tipo, string clave, string concepto,
                decimal gravado, decimal exento, decimal importe) =>
                filas.Add(new FilaDetalleNomina(recibo.Uuid, fecha, nombre, recibo.RfcReceptor, grupo,
                    seccion, tipo, clave, concepto, gravado, exento, importe));

            foreach (var p in nomina.Percepciones)
                Fila(Percepciones, p.TipoPercepcion, p.Clave, p.Concepto,
                    p.ImporteGravado, p.ImporteExento, p.Importe);

            foreach (var d in nomina.Deducciones)
                Fila(Deducciones, d.TipoDeduccion, d.Clave, d.Concepto, 0m, 0m, d.Importe);

            foreach (var o in nomina.OtrosPagos)
                Fila(OtrosPagos, o.TipoOtroPago, o.Clave, o.Concepto, 0m, 0m, o.Importe);
        }

        return filas;
    }

    private static ResumenNomina ResumenDe(NominaCfdi nomina)
    {
        // Se toma el TipoDeduccion del SAT y no la clave propia de la empresa,
        // de modo que el cálculo no dependa de numeros que cada una da de alta
        // como guste.
        var isr = nomina.Deducciones.Where(d => d.TipoDeduccion == "002").Sum(d => d.Importe);
        var cuotasImss = nomina.Deducciones.Where(d => d.TipoDeduccion == "001").Sum(d => d.Importe);
        // Anything that is neither 001 nor 002 lands here, including a null type, so the three
        // amounts always add up to the receipt's total deductions.
        var otras = nomina.Deducciones.Where(d => d.TipoDeduccion != "001" && d.TipoDeduccion != "002").Sum(d => d.Importe);

        // A missing SubsidioCausado counts as zero, and the subsidy is summed apart from the
        // OtrosPagos amounts.
        return new ResumenNomina(
            Recibos: 1,
            Gravadas: nomina.Percepciones.Sum(p => p.ImporteGravado),
            Exentas: nomina.Percepciones.Sum(p => p.ImporteExento),
            OtrosPagos: nomina.OtrosPagos.Sum(o => o.Importe),
            Imss: cuotasImss,
            IsrRetenido: isr,
            OtrasDeducciones: otras,
            Subsidio: nomina.OtrosPagos.Sum(o => o.SubsidioCausado ?? 0m));
    }

    /// <summary>Valor mas repetido; null si no hay ninguno utilizable.</summary>
    private static string? MasFrecuente(IEnumerable<string> valores)
    {
        // Blank and whitespace values are ignored, so an all-blank input gives null. Ties go to
        // the ordinally smaller value so the result doesn't depend on input order: ["B","A","B"]
        // gives "B", and ["B","A"] gives "A".
        return valores
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    private static readonly string[] OrdenGrupos = [Asalariados, Asimilados, OtrosRegimenes];
}
