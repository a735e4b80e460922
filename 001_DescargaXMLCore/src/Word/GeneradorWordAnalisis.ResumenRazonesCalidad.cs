/*
 * Writes three chapters of the Word analysis: summary figures, financial ratios and information
 * quality. Each method adds to the shared _c list in order. First comes a Heading1 and the
 * matching narrative from d.Narrativa, then tables and a source line, or a fallback sentence when
 * there is nothing to show. When Estados is null or has no figures, the first two chapters shrink
 * to a single sentence.
 */
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Word;

public static partial class GeneradorWordAnalisis
{
    private sealed partial class Constructor
    {
        // Cifras clave del balance y del periodo, con el comparativo si lo hay.
        private void Resumen()
        {
            // The heading and narrative are added before the guard, so they appear even when there
            // are no figures.
            _c.Add(Parrafo(e.Heading1, TituloResumen));
            Narrativa(d.Narrativa.Resumen);
            ResultadoEstadosFinancieros est = d.Estados;
            // Without statements, figures or a balance, the chapter ends with one sentence and no
            // table.
            if (est == null || !est.TieneCifras || est.Balance == null)
            {
                _c.Add(Parrafo(e.Normal, "No hay cifras de la contabilidad para resumir."));
                return;
            }

            var filas = new List<Fila>();
            // Rows follow this fixed order. A key missing from the balance totals is skipped with
            // no placeholder, and only the first match is used.
            foreach (var clave in new[] { "activo", "pasivo", "capital_contable" })
            {
                if (est.Balance.Totales.FirstOrDefault(t => t.Clave == clave) is { } t)
                {
                    filas.Add(FilaCifra(t.Titulo, t.Importe));
                }
            }
            foreach (var clave in new[] { "ingresos", "utilidad" })
            {
                // ResultadosPeriodo may be null, which leaves out the income and profit rows but
                // keeps the balance rows.
                if (est.ResultadosPeriodo?.Totales.FirstOrDefault(t => t.Clave == clave) is { } t)
                {
                    // The profit row gets a fixed label that also covers a loss, in place of the
                    // title from the totals.
                    filas.Add(FilaCifra(clave == "utilidad" ? "Utilidad (pérdida) del periodo" : t.Titulo, t.Importe));
                }
            }
            RangoMeses? comp = est.Comparativo;
            // The comparison column is added only when Comparativo is set, and its header reads
            // "Al" plus the end of that range.
            _c.Add(Tabla(
                ColumnasCifras("Concepto", comp != null, "Al " + est.Rango.HastaTexto,
                    comp == null ? "" : "Al " + comp.Value.HastaTexto),
                filas));
            _c.Add(Fuente($"Fuente: {FuenteContabilidad} (CONTPAQi, base {est.BaseUsada})."));
        }

        private void Razones()
        {
            _c.Add(Parrafo(e.Heading1, TituloRazones));
            Narrativa(d.Narrativa.Razones);
            ResultadoEstadosFinancieros est = d.Estados;
            // This guard also requires at least one ratio; with none, the chapter gets a single
            // sentence and no table.
            if (est == null || !est.TieneCifras || est.Razones.Count == 0)
            {
                _c.Add(Parrafo(e.Normal, "No hay razones financieras disponibles para este análisis."));
                return;
            }

            var conComparativo = est.Comparativo != null;
            // These column sets must keep the same count and order as the row arrays below: four
            // cells with a comparison, three without.
            var columnas = conComparativo
                ? new[] { new Col("Razón", 3), new Col("Actual", 2, true), new Col("Comparativo", 2, true), new Col("Fórmula", 4) }
                : new[] { new Col("Razón", 3), new Col("Actual", 2, true), new Col("Fórmula", 4) };
            _c.Add(Tabla(columnas, est.Razones.Select(r => new Fila(conComparativo
                ? new[]
                {
                    Limpiar(r.Nombre), Razon(r.Actual, r.Unidad),
                    r.Comparativo == null ? "" : Razon(r.Comparativo, r.Unidad), Limpiar(r.Formula),
                }
                : new[] { Limpiar(r.Nombre), Razon(r.Actual, r.Unidad), Limpiar(r.Formula) })).ToList()));
            _c.Add(Fuente($"Fuente: {FuenteContabilidad} (CONTPAQi, base {est.BaseUsada})."));
        }

        // Lo que limita la confianza en las cifras: avisos de la contabilidad, el cruce contra
        // los XML y los hallazgos de la revisión del libro.
        private void Calidad()
        {
            _c.Add(Parrafo(e.Heading1, TituloCalidad));
            Narrativa(d.Narrativa.CalidadInformacion);
            // Each subsection that writes anything sets this flag. If none does, a closing
            // sentence says there are no observations.
            var hayAlgo = false;

            // A null Estados counts as no notices.
            var avisos = d.Estados?.Avisos ?? Array.Empty<AvisoEstados>();
            if (avisos.Count > 0)
            {
                hayAlgo = true;
                _c.Add(Parrafo(e.Heading2, "Avisos de la contabilidad"));
                foreach (var a in avisos)
                {
                    _c.Add(Parrafo(e.Normal, Limpiar(a.Texto)));
                }
                _c.Add(Fuente($"Fuente: {FuenteContabilidad}."));
            }

            var cruce = d.Situacion?.Cruce;
            // The subsection appears when there is a notice or at least one CFDI row. A null
            // anywhere in cruce?.Resumen?.Cfdi makes the count comparison false.
            if (!string.IsNullOrWhiteSpace(d.AvisoCruce) || cruce?.Resumen?.Cfdi.Count > 0)
            {
                hayAlgo = true;
                _c.Add(Parrafo(e.Heading2, "Cruce de los CFDI contra la contabilidad"));
                if (!string.IsNullOrWhiteSpace(d.AvisoCruce))
                {
                    _c.Add(Parrafo(e.Normal, Limpiar(d.AvisoCruce)));
                }
                // A notice alone gives the heading and its text, without the table or the counts.
                if (cruce?.Resumen is { } r && r.Cfdi.Count > 0)
                {
                    _c.Add(Tabla(new[]
                    {
                        new Col("Sentido", 2),
                        new Col("Tipo", 2),
                        new Col("Estado", 3),
                        new Col("CFDI", 1, true),
                        new Col("Total MXN", 2, true),
                    }, r.Cfdi.Select(t => new Fila(new[]
                    {
                        SentidoLegible(t.Sentido),
                        TipoCfdiLegible(t.Tipo ?? ""),
                        EstadoCruceLegible(t.Estado ?? ""),
                        t.Cfdi.ToString(Cultura),
                        Importe(t.TotalMxn),
                    })).ToList()));
                    _c.Add(Parrafo(e.Normal,
                        $"Movimientos de la contabilidad sin UUID: {r.MovimientosSinUuid}. UUID de la contabilidad sin XML que los respalde: {r.UuidDesconocidos}."));
                    _c.Add(Fuente($"Fuente: XML descargados cruzados con la {FuenteContabilidad}."));
                }
            }

            var rev = d.Revision;
            // When Revision is present, the heading and source line always appear, even if its
            // message and lists are empty.
            if (rev != null)
            {
                hayAlgo = true;
                _c.Add(Parrafo(e.Heading2, "Revisión del libro"));
                if (!string.IsNullOrWhiteSpace(rev.Mensaje))
                {
                    _c.Add(Parrafo(e.Normal, Limpiar(rev.Mensaje)));
                }
                if (rev.Criterios.Count > 0)
                {
                    _c.Add(Tabla(new[]
                    {
                        new Col("Criterio", 6),
                        new Col("Gravedad", 2),
                        new Col("Hallazgos", 2, true),
                    }, rev.Criterios.Select(c => new Fila(new[]
                    {
                        Limpiar(c.Nombre), Limpiar(c.Gravedad), c.Hallazgos.ToString(Cultura),
                    })).ToList()));
                }
                if (rev.Hallazgos.Count > 0)
                {
                    // Caps the findings table: 30 findings give 25 rows and a last row reading "y
                    // 5 más".
                    const int Max = 25;
                    var filas = rev.Hallazgos.Take(Max).Select(h => new Fila(new[]
                    {
                        h.Gravedad == GravedadHallazgo.Grave ? "Grave" : "A revisar",
                        CuentaHallazgo(h),
                        h.Importe == null ? "" : Importe(h.Importe.Value),
                        Limpiar(h.Explicacion),
                    })).ToList();
                    if (rev.Hallazgos.Count > Max)
                    {
                        filas.Add(new Fila(new[] { "", "", "", $"y {rev.Hallazgos.Count - Max} más" }));
                    }
                    _c.Add(Tabla(new[]
                    {
                        new Col("Gravedad", 2),
                        new Col("Cuenta", 3),
                        new Col("Importe", 2, true),
                        new Col("Por qué", 6),
                    }, filas));
                }
                _c.Add(Fuente($"Fuente: revisión de Control Agent sobre la {FuenteContabilidad} (base {rev.BaseUsada})."));
            }

            if (!hayAlgo)
            {
                _c.Add(Parrafo(e.Normal, "No hay observaciones sobre la calidad de la información."));
            }
        }
    }
}
