using ClosedXML.Excel;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.VisorSat;

/// <summary>
/// Lecturas del visor de facturación y de nómina del SAT, y su exportación a Excel.
///
/// Los agrupados son deterministas: cada orden termina en un criterio que desempata,
/// de modo que dos lecturas de los mismos datos salen en el mismo orden.
/// </summary>
public sealed class ServicioVisorSat
{
    /// <summary>Formato de los montos en Excel: miles y dos decimales, alineado con la app.</summary>
    private const string FormatoMonto = "#,##0.00";

    private readonly AppDbContext _db;

    public ServicioVisorSat(AppDbContext db) => _db = db;

    /// <summary>Ejercicios con información del visor para la empresa, del más reciente al más antiguo.</summary>
    public async Task<IReadOnlyList<int>> EjerciciosAsync(int empresaId, CancellationToken ct)
    {
        var facturas = await _db.VisorFacturas.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId)
            .Select(x => x.Ejercicio)
            .Distinct()
            .ToListAsync(ct);

        var nominas = await _db.VisorNominaAnual.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId)
            .Select(x => x.Ejercicio)
            .ToListAsync(ct);

        var meses = await _db.VisorNominaMeses.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId)
            .Select(x => x.Ejercicio)
            .Distinct()
            .ToListAsync(ct);

        // A year appears if any of the three sources has it. For example, a year with payroll
        // months but no invoices is still listed. The Distinct here also removes repeats within
        // the annual payroll list, which is not deduplicated on its own.
        return facturas.Concat(nominas).Concat(meses)
            .Distinct()
            .OrderByDescending(x => x)
            .ToList();
    }

    /// <summary>
    /// Situación de la consulta al SAT del portal: cuándo se hizo, hasta qué fecha
    /// cubre y cómo terminó el intento más reciente.
    /// </summary>
    public async Task<EstadoVisor> EstadoAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        var facturas = await _db.VisorFacturas.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.Ejercicio == ejercicio)
            .Select(x => new { x.ConsultadoUtc, x.FechaCorteSat })
            .ToListAsync(ct);

        var nomina = await _db.VisorNominaAnual.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.Ejercicio == ejercicio)
            .Select(x => new { x.ConsultadoUtc, x.ActualizadoSat })
            .FirstOrDefaultAsync(ct);

        // Max over an empty list would throw, so an empty list yields null instead.
        DateTime? ultimaConsulta = facturas.Count > 0
            ? facturas.Max(x => x.ConsultadoUtc)
            : null;

        // The payroll consultation replaces the invoice one only when it is strictly later. With
        // no invoices and no payroll row, the last consultation stays null.
        if (nomina is not null && (ultimaConsulta is null || nomina.ConsultadoUtc > ultimaConsulta))
        {
            ultimaConsulta = nomina.ConsultadoUtc;
        }

        // Solo cuentan los intentos de este tipo de documento: la misma tabla guarda
        // también otras consultas al portal.
        const int CedulaFiscal = (int)TipoDocumentoPortalSat.VisorSat;
        // The attempts are not filtered by fiscal year. The status reports the company's latest
        // attempt for this document type, whatever year is being viewed.
        var intentos = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.EmpresaId == empresaId && (int)i.TipoDocumento == CedulaFiscal)
            .Select(i => new { i.Id, i.Estado, i.Mensaje, i.CreadoUtc, i.TerminadoUtc })
            .ToListAsync(ct);

        // Attempts still running have no finish time, so their creation time stands in. The
        // descending Id breaks ties between equal timestamps, so two reads always pick the same
        // attempt.
        var ultimo = intentos
            .OrderByDescending(i => i.TerminadoUtc ?? i.CreadoUtc)
            .ThenByDescending(i => i.Id)
            .FirstOrDefault();

        // The last value uses the same finish-or-creation time that ordered the attempts, so the
        // date shown matches the attempt chosen.
        return new EstadoVisor(
            ultimaConsulta,
            facturas.Max(x => x.FechaCorteSat),
            nomina?.ActualizadoSat,
            ultimo?.Estado,
            ultimo?.Mensaje,
            ultimo is null ? null : ultimo.TerminadoUtc ?? ultimo.CreadoUtc);
    }

    /// <summary>
    /// Totales por mes y tipo de comprobante.
    /// </summary>
    public async Task<IReadOnlyList<ResumenFacturasMes>> ResumenAsync(
        int empresaId,
        int ejercicio,
        SentidoVisor sentido,
        CancellationToken ct)
    {
        // Rows are grouped and sorted in memory, so the ordinal comparer decides the order rather
        // than the database collation.
        var filas = await _db.VisorFacturas.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId
                        && x.Ejercicio == ejercicio
                        && x.Sentido == sentido)
            .Select(x => new
            {
                x.Mes, x.TipoComprobante, x.CfdiVigentes, x.CfdiCancelados,
                x.SubTotal, x.Total, x.TrasIva, x.RetIva, x.RetIsr
            })
            .ToListAsync(ct);

        // Los meses salen de los propios datos del ejercicio: un mes o tipo sin filas
        // no aparece en el resumen.
        return filas
            .GroupBy(x => (x.Mes, x.TipoComprobante))
            .OrderBy(g => g.Key.Mes)
            .ThenBy(g => g.Key.TipoComprobante, StringComparer.Ordinal)
            .Select(g => new ResumenFacturasMes(
                g.Key.Mes,
                g.Key.TipoComprobante,
                g.Sum(x => x.CfdiVigentes),
                g.Sum(x => x.CfdiCancelados),
                g.Sum(x => x.SubTotal),
                g.Sum(x => x.Total),
                g.Sum(x => x.TrasIva),
                g.Sum(x => x.RetIva),
                g.Sum(x => x.RetIsr)))
            .ToList();
    }

    /// <summary>Desglose del mes por las variables fiscales relevantes.</summary>
    public async Task<IReadOnlyList<VisorFactura>> DesgloseAsync(
        int empresaId,
        int ejercicio,
        SentidoVisor sentido,
        CancellationToken ct)
    {
        var filas = await _db.VisorFacturas.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId
                        && x.Ejercicio == ejercicio
                        && x.Sentido == sentido)
            .ToListAsync(ct);

        // Id is the final tiebreaker, so rows that share every grouping field still come out in a
        // fixed order.
        return filas
            .OrderBy(x => x.Mes)
            .ThenBy(x => x.TipoComprobante, StringComparer.Ordinal)
            .ThenBy(x => x.RegimenFiscal, StringComparer.Ordinal)
            .ThenBy(x => x.MetodoPago, StringComparer.Ordinal)
            .ThenBy(x => x.GrupoFormaPago, StringComparer.Ordinal)
            .ThenBy(x => x.GrupoUso, StringComparer.Ordinal)
            .ThenBy(x => x.Id)
            .ToList();
    }

    /// <summary>Bloque anual de nómina, o null si no se ha consultado.</summary>
    public Task<VisorNominaAnual?> NominaAnualAsync(int empresaId, int ejercicio, CancellationToken ct)
        => _db.VisorNominaAnual.AsNoTracking()
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId && x.Ejercicio == ejercicio, ct);

    /// <summary>Los meses de nómina con su diferencia de ISR ya resuelta.</summary>
    public async Task<IReadOnlyList<MesNominaVista>> NominaMesesAsync(
        int empresaId,
        int ejercicio,
        DateOnly hoyMexico,
        CancellationToken ct)
    {
        var filas = await _db.VisorNominaMeses.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.Ejercicio == ejercicio)
            .ToListAsync(ct);

        return filas
            .OrderBy(x => x.Mes)
            .Select(x =>
            {
                MesNominaLeido mes = new(
                    x.Mes,
                    x.Comprobantes,
                    x.PagosSalarios,
                    x.PagosAsimilados,
                    x.Subsidio,
                    x.IsrRetenido,
                    x.IsrEnteradoSalarios,
                    x.IsrEnteradoAsimilados);

                // The difference is computed once and passed to both the view and the pending
                // check, so the "Diferencia" and "Vencida" columns always come from the same
                // figure.
                decimal diferencia = EvaluadorVisorSat.DiferenciaIsr(mes);
                DateOnly vence = EvaluadorVisorSat.VencimientoIsr(ejercicio, x.Mes);

                return new MesNominaVista(
                    mes,
                    diferencia,
                    vence,
                    EvaluadorVisorSat.HayPendienteIsr(ejercicio, x.Mes, diferencia, hoyMexico));
            })
            .ToList();
    }

    /// <summary>
    /// Libro con todo lo que muestra el visor.
    ///
    /// Cada cifra se toma de <see cref="ResumenAsync"/>, <see cref="DesgloseAsync"/>,
    /// <see cref="NominaAnualAsync"/> y <see cref="NominaMesesAsync"/> — los mismos métodos
    /// de los que se alimenta la pantalla— de modo que Excel no verifica por su cuenta:
    /// solo transcribe lo que el visor ya resolvió.
    ///
    /// Se devuelve un arreglo y no el libro abierto: el libro se escribe en un
    /// MemoryStream y lo que se entrega son los bytes.
    /// </summary>
    public async Task<byte[]> ExcelAsync(int empresaId, int ejercicio, DateOnly hoyMexico, CancellationToken ct)
    {
        // The workbook is disposed at the end of the method, so it must be saved to the stream
        // before returning.
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        IXLWorksheet hojaResumen = libro.AddWorksheet("Facturas");
        int fila = 1;

        // Emitted comes before received here and on the detail sheet, so both sheets list the
        // directions in the same order.
        foreach (SentidoVisor sentido in new[] { SentidoVisor.Emitidas, SentidoVisor.Recibidas })
        {
            IReadOnlyList<ResumenFacturasMes> resumen =
                await ResumenAsync(empresaId, ejercicio, sentido, ct);

            IXLCell tituloSentido = hojaResumen.Cell(fila, 1);
            tituloSentido.SetValue($"{sentido} {ejercicio}");
            EstiloExcel.Titulo(tituloSentido);
            fila++;

            fila = Encabezados(hojaResumen, fila, "Mes", "Tipo", "Vigentes", "Canceladas", "SubTotal", "Total",
                "IVA trasladado", "IVA retenido", "ISR retenido");

            foreach (ResumenFacturasMes r in resumen)
            {
                hojaResumen.Cell(fila, 1).SetValue(r.Mes);
                hojaResumen.Cell(fila, 2).SetValue(r.TipoComprobante);
                hojaResumen.Cell(fila, 3).SetValue(r.Vigentes);
                hojaResumen.Cell(fila, 4).SetValue(r.Canceladas);
                // The five amounts fill columns 5 through 9, in the same order as the headers from
                // "SubTotal" to "ISR retenido".
                Montos(hojaResumen, fila, 5, r.SubTotal, r.Total, r.TrasIva, r.RetIva, r.RetIsr);
                fila++;
            }

            // The blank row separates the emitted block from the received block.
            fila++;
        }

        // Column widths are measured from what is already written, so this must run after every
        // row is filled.
        hojaResumen.Columns().AdjustToContents();

        IXLWorksheet hojaDesglose = libro.AddWorksheet("Desglose");
        // A single row counter runs across both directions. Emitted and received rows form one
        // table, told apart by the "Sentido" column.
        int hilo = 1;

        hilo = Encabezados(hojaDesglose, hilo,
            "Sentido", "Mes", "Tipo", "Régimen", "Método de pago", "Forma de pago", "Uso",
            "Vigentes", "Canceladas", "SubTotal", "Descuento", "Total",
            "IVA trasladado", "IVA retenido", "ISR retenido",
            "Base IVA 16%", "Base IVA 8%", "Base IVA 0%", "IVA exento", "Importe pagado");

        foreach (SentidoVisor sentido in new[] { SentidoVisor.Emitidas, SentidoVisor.Recibidas })
        {
            IReadOnlyList<VisorFactura> desglose =
                await DesgloseAsync(empresaId, ejercicio, sentido, ct);

            foreach (VisorFactura d in desglose)
            {
                hojaDesglose.Cell(hilo, 1).SetValue(sentido.ToString());
                hojaDesglose.Cell(hilo, 2).SetValue(d.Mes);
                hojaDesglose.Cell(hilo, 3).SetValue(d.TipoComprobante);
                hojaDesglose.Cell(hilo, 4).SetValue(d.RegimenFiscal);
                hojaDesglose.Cell(hilo, 5).SetValue(d.MetodoPago);
                hojaDesglose.Cell(hilo, 6).SetValue(d.GrupoFormaPago);
                hojaDesglose.Cell(hilo, 7).SetValue(d.GrupoUso);
                hojaDesglose.Cell(hilo, 8).SetValue(d.CfdiVigentes);
                hojaDesglose.Cell(hilo, 9).SetValue(d.CfdiCancelados);
                // The eleven amounts fill columns 10 through 20. Their order must match the
                // headers from "SubTotal" to "Importe pagado".
                Montos(hojaDesglose, hilo, 10,
                    d.SubTotal, d.Descuento, d.Total,
                    d.TrasIva, d.RetIva, d.RetIsr,
                    d.BaseIva16, d.BaseIva08, d.BaseIva0, d.IvaExento, d.ImportePagado);
                hilo++;
            }
        }

        hojaDesglose.Columns().AdjustToContents();

        IXLWorksheet hojaNomina = libro.AddWorksheet("Nómina");
        int fil = 1;

        VisorNominaAnual? nomina = await NominaAnualAsync(empresaId, ejercicio, ct);

        IXLCell tituloNomina = hojaNomina.Cell(fil, 1);
        tituloNomina.SetValue($"Nómina {ejercicio}");
        EstiloExcel.Titulo(tituloNomina);
        fil++;

        // "No aplica" tiene un lugar propio: en vez de omitir la hoja —y que parezca
        // que el exportador se saltó el dato— se deja constancia de que no hay
        // nada que mostrar. Es el único caso en que la hoja no lleva tabla.
        if (nomina is not null && nomina.NoAplica)
        {
            hojaNomina.Cell(fil, 1)
                .SetValue("La empresa no tiene rol de patrón: no hay nómina que mostrar.");

            hojaNomina.Columns().AdjustToContents();
        }
        else
        {
            // With no annual row, the annual block is skipped. The monthly table is still written
            // and may contain only its headers.
            if (nomina is not null)
            {
                fil = Encabezados(hojaNomina, fil, "Concepto", "Importe");

                var anuales = new[]
                {
                    (Concepto: "Total sueldos y salarios", Importe: nomina.TotalSalarios),
                    (Concepto: "Total asimilados", Importe: nomina.TotalAsimilados),
                    (Concepto: "Total exento", Importe: nomina.TotalExento),
                    (Concepto: "Subsidio causado", Importe: nomina.SubsidioCausado),
                    (Concepto: "Subsidio entregado", Importe: nomina.SubsidioEntregado),
                    (Concepto: "ISR retenido", Importe: nomina.IsrRetenido),
                    (Concepto: "ISR enterado", Importe: nomina.IsrEnterado)
                };

                foreach (var (concepto, importe) in anuales)
                {
                    hojaNomina.Cell(fil, 1).SetValue(concepto);
                    Montos(hojaNomina, fil, 2, importe);
                    fil++;
                }

                fil++;
            }

            fil = Encabezados(hojaNomina, fil,
                "Mes", "Comprobantes", "Sueldos y salarios", "Asimilados", "Subsidio",
                "ISR retenido", "Enterado salarios", "Enterado asimilados",
                "Diferencia", "Vencimiento", "Vencida");

            IReadOnlyList<MesNominaVista> meses =
                await NominaMesesAsync(empresaId, ejercicio, hoyMexico, ct);

            foreach (MesNominaVista m in meses)
            {
                hojaNomina.Cell(fil, 1).SetValue(m.Mes.Mes);
                hojaNomina.Cell(fil, 2).SetValue(m.Mes.Comprobantes);
                // The seven amounts fill columns 3 through 9. This leaves column 10 for the due
                // date and column 11 for the overdue flag.
                Montos(hojaNomina, fil, 3,
                    m.Mes.PagosSalarios, m.Mes.PagosAsimilados, m.Mes.Subsidio, m.Mes.IsrRetenido,
                    m.Mes.IsrEnteradoSalarios, m.Mes.IsrEnteradoAsimilados, m.Diferencia);
                // The date is stored at midnight so Excel treats it as a date. The format on the
                // next line shows it as a date instead of a serial number.
                hojaNomina.Cell(fil, 10).SetValue(m.Vencimiento.ToDateTime(TimeOnly.MinValue));
                hojaNomina.Cell(fil, 10).Style.NumberFormat.Format = "yyyy-mm-dd";
                hojaNomina.Cell(fil, 11).SetValue(m.Vencida ? "Sí" : "No");
                fil++;
            }

            hojaNomina.Columns().AdjustToContents();
        }

        using MemoryStream ms = new();
        libro.SaveAs(ms);

        // ToArray copies the whole buffer regardless of the stream position left by SaveAs.
        return ms.ToArray();
    }

    /// <summary>
    /// Escribe un renglón de encabezados con su estilo y devuelve la fila siguiente.
    /// </summary>
    private static int Encabezados(IXLWorksheet hoja, int fila, params string[] titulos)
    {
        // ClosedXML columns start at 1, hence i + 1.
        for (int i = 0; i < titulos.Length; i++)
            EstiloExcel.Encabezado(hoja.Cell(fila, i + 1).SetValue(titulos[i]));

        // Callers keep writing from the returned row. Ignoring it would overwrite the header row.
        return fila + 1;
    }

    /// <summary>
    /// Escribe montos con el formato de moneda del modelo. Sin el formato, Excel
    /// mostraría 1250.5 donde el visor muestra 1,250.50.
    /// </summary>
    private static void Montos(IXLWorksheet hoja, int fila, int columna, params decimal[] valores)
    {
        for (int i = 0; i < valores.Length; i++)
        {
            IXLCell celda = hoja.Cell(fila, columna + i);
            celda.SetValue(valores[i]);
            // The format is set on every cell, so each amount displays with thousands separators
            // and two decimals.
            celda.Style.NumberFormat.Format = FormatoMonto;
        }
    }
}
