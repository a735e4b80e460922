/*
 * Turns already computed anticipo results into TablaPdf objects for the PDF renderer: one table
 * per side, a table of invoices without an anticipo, and a movements table. Each public method
 * walks the sections of a ResultadoAnticipos or SeccionAnticipos and builds rows of Celda values
 * in a fixed column order that matches its own header array. It then passes headers, per-column
 * flags, rows and widths to TablaPdf. Amounts and dates are formatted with the invariant culture,
 * so the output does not depend on the machine locale; Dinero turns 1234.5 into "$1,234.50". No
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DescargaXML.Core.Pdf;

namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>
/// Construye los datos de las tablas del PDF de Anticipos: las pone en la
/// misma forma (<see cref="TablaPdf"/>) con la que se dibujan los estados de
/// cuenta de Clientes y Proveedores, sin tocar el renderizador.
/// Solo da forma a datos ya calculados; no hace cálculos fiscales.
/// </summary>
public static class TablasPdfAnticipos
{
    /// <summary>
    /// Eleven headers. Every row built in Seccion (anticipo, document, total and group rows) must
    /// have exactly eleven cells in this order, and the anchos and textoCompleto arrays there must
    /// have the same count.
    /// </summary>
    private static readonly string[] Encabezados =
    {
        "Folio fiscal", "Fecha", "Serie-folio", "RFC", "Razón social",
        "Moneda", "Total anticipo", "Facturas", "Egresos", "Saldo por aplicar", "Estado"
    };

    // Orden de aparición de los grupos: lo que falta aplicar o completar va
    // primero, lo ya cerrado al final.
    private static readonly EstadoAnticipo[] OrdenEstados =
    {
        EstadoAnticipo.SinAplicar,
        EstadoAnticipo.FaltaEgreso,
        EstadoAnticipo.AplicadoParcialmente,
        EstadoAnticipo.ImportesNoCuadran,
        EstadoAnticipo.Cerrado
    };

    /// <summary>Importe con signo de pesos y separador de miles.</summary>
    private static Celda Dinero(decimal v) =>
        new("$" + v.ToString("N2", CultureInfo.InvariantCulture), v);

    /// <summary>
    /// Year-month-day in the invariant culture; the time of day is dropped.
    /// </summary>
    private static string Fecha(DateTime f) =>
        f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Un lado (emitidos o recibidos) como tabla del estado de cuenta.</summary>
    public static TablaPdf Seccion(
        SeccionAnticipos s,
        string titulo,
        string subtitulo,
        bool conDocumentos = false)
    {
        // Rows are appended in three blocks, in this order: each anticipo (with its documents when
        // requested), then one total row per currency from s.Totales, then one summary row per
        // estado and currency.
        var filas = new List<IReadOnlyList<Celda>>();

        foreach (var a in s.Anticipos)
        {
            filas.Add(new Celda[]
            {
                new(a.Uuid), new(Fecha(a.Fecha)), new(a.SerieFolio), new(a.RfcContraparte),
                new(a.NombreContraparte), new(a.Moneda),
                Dinero(a.Total), new(a.Facturas.ToString(CultureInfo.InvariantCulture), a.Facturas),
                Dinero(a.Egresos), Dinero(a.Saldo), new(NombresAnticipo.Estado(a.Estado))
            });

            // conDocumentos defaults to false, so by default only the anticipo rows appear.
            if (conDocumentos)
            {
                // The anticipo's own document is skipped, so only the related documents are listed
                // under it, each prefixed with "»".
                foreach (var d in a.Documentos.Where(d => d.Papel != PapelDocumento.Anticipo))
                {
                    // Falls back to the UUID when the serie-folio is empty or whitespace.
                    var nombre = string.IsNullOrWhiteSpace(d.SerieFolio) ? d.Uuid : d.SerieFolio;

                    // Document rows reuse the eleven columns differently. Serie-folio holds the
                    // document role, and Razón social holds "Cancelado" or the payment form
                    // description. Total anticipo holds the document total, and Egresos holds the
                    // assigned amount, left blank when Asignado has no value.
                    filas.Add(new Celda[]
                    {
                        new("» " + nombre), new(Fecha(d.Fecha)), new(NombresAnticipo.Papel(d.Papel)),
                        new(""), new(d.Cancelado
                            ? "Cancelado"
                            : CatalogoSat.DescribirFormaPago(d.FormaPago)),
                        new(d.Moneda), Dinero(d.Total),
                        new(""), d.Asignado.HasValue ? Dinero(d.Asignado.Value) : new Celda(""),
                        new(""), new("")
                    });
                }
            }
        }

        // Each total row shows the currency and the anticipo count, for example "Total MXN (3)".
        foreach (var t in s.Totales)
        {
            filas.Add(new Celda[]
            {
                new($"Total {t.Moneda} ({t.Anticipos})"), new(""), new(""), new(""), new(""), new(t.Moneda),
                Dinero(t.Total), new(""),
                Dinero(t.Egresos), Dinero(t.Saldo), new("")
            });
        }

        // Un bloque por estado y moneda: la cabecera dice qué trata y cuántos.
        var grupos = s.Anticipos.GroupBy(
                a => (a.Estado, a.Moneda))
            .OrderBy(g => Array.IndexOf(OrdenEstados, g.Key.Estado))
            .ThenBy(g => g.Key.Moneda, StringComparer.OrdinalIgnoreCase);

        // Groups are ordered by the position of their estado in OrdenEstados. An estado not listed
        // there gets -1 from Array.IndexOf and sorts ahead of every listed one. Within one estado,
        // currencies sort ordinally ignoring case, but the grouping key is case-sensitive, so
        // "mxn" and "MXN" form separate groups. For example, two SinAplicar MXN anticipos with
        // totals 100 and 50 give one row counting (2) with a total of $150.00.
        foreach (var g in grupos)
        {
            filas.Add(new Celda[]
            {
                new($"{NombresAnticipo.Estado(g.Key.Estado)} {g.Key.Moneda} ({g.Count()})"),
                new(""), new(""), new(""), new(""), new(g.Key.Moneda),
                Dinero(g.Sum(a => a.Total)), new(""),
                Dinero(g.Sum(a => a.Egresos)), Dinero(g.Sum(a => a.Saldo)),
                new(NombresAnticipo.Estado(g.Key.Estado))
            });
        }

        // One width per column, eleven entries in header order.
        double[] anchos = { 3.4, 1.9, 1.8, 2.6, 3.4, 1.3, 2.4, 1.3, 2.4, 2.4, 2.4 };
        // The flag is set only for the Total anticipo, Facturas, Egresos and Saldo columns.
        var textoCompleto = new[] { false, false, false, false, false, false, true, true, true, true, false };

        return new TablaPdf(
            titulo, subtitulo,
            Encabezados,
            textoCompleto,
            filas, anchos,
            TamanoFuente: 8,
            RellenarAnchoUtil: false);
    }

    /// <summary>
    /// Returns null when neither side has invoices without an anticipo, so callers must handle a
    /// missing table. Emitidas entries come before Recibidas, and each row takes its side from the
    /// entry's own Lado.
    /// </summary>
    public static TablaPdf? SinAnticipo(ResultadoAnticipos r, string subtitulo)
    {
        var avisos = r.Emitidas.SinAnticipo.Concat(r.Recibidas.SinAnticipo)
            .ToList();

        if (avisos.Count == 0)
        {
            return null;
        }

        var filas = new List<IReadOnlyList<Celda>>();

        foreach (var a in avisos)
        {
            // Linked anticipo UUIDs are joined with "; ", so an empty list leaves the cell blank.
            filas.Add(new Celda[]
            {
                new(a.Lado), new(a.Uuid), new(Fecha(a.Fecha)), new(a.SerieFolio),
                new(a.RfcContraparte), new(a.NombreContraparte), new(a.Moneda),
                Dinero(a.Total), new(string.Join("; ", a.UuidsAnticipo)), new(a.TextoSituacion)
            });
        }

        return new TablaPdf(
            "Sin anticipo", subtitulo,
            new[] { "Lado", "Folio fiscal", "Fecha", "Serie-folio", "RFC", "Razón social",
                "Moneda", "Total", "UUID del anticipo", "Situación" },
            new[] { false, false, false, false, false, false, false, true, false, false },
            filas,
            new[] { 1.3, 3.4, 1.9, 1.8, 2.6, 3.4, 1.3, 2.4, 3.4, 2.5 },
            TamanoFuente: 8,
            RellenarAnchoUtil: false);
    }

    /// <summary>
    /// Emitida rows always come before Recibida rows, and each anticipo contributes one row per
    /// related document.
    /// </summary>
    public static TablaPdf Movimientos(ResultadoAnticipos r, string subtitulo)
    {
        var filas = new List<IReadOnlyList<Celda>>();
        var ladosOrdenados = new (string Lado, SeccionAnticipos Seccion)[]
        {
            ("Emitida", r.Emitidas), ("Recibida", r.Recibidas)
        };

        foreach (var (lado, seccion) in ladosOrdenados)
        {
            foreach (var a in seccion.Anticipos)
            {
                var asignados = a.Documentos
                    .Where(d => d.Papel != PapelDocumento.Anticipo)
                    .ToList();

                // Makes the anticipo's avisos appear only on its first document row instead of
                // repeating them.
                var primero = true;
                foreach (var d in asignados)
                {
                    // El aviso del anticipo se dice una sola vez en su primera fila.
                    var avisos = primero ? string.Join("; ", a.Avisos) : "";

                    filas.Add(new Celda[]
                    {
                        new(lado), new(a.Uuid), new(a.SerieFolio), new(NombresAnticipo.Papel(d.Papel)),
                        new(Fecha(d.Fecha)), new(d.SerieFolio), new(d.Uuid),
                        new(CatalogoSat.DescribirFormaPago(d.FormaPago)), new(d.Moneda), Dinero(d.Total),
                        d.Asignado.HasValue ? Dinero(d.Asignado.Value) : new Celda(""),
                        new(d.Cancelado ? "Sí" : "No"), new(avisos)
                    });

                    primero = false;
                }

                // An anticipo with no related documents still gets a row if it has avisos; one
                // with neither produces no row at all.
                if (asignados.Count == 0 && a.Avisos.Count > 0)
                {
                    filas.Add(new Celda[]
                    {
                        new(lado), new(a.Uuid), new(a.SerieFolio),
                        new(""), new(""), new(""), new(""), new(""), new(""), new(""), new(""), new(""),
                        new(string.Join("; ", a.Avisos))
                    });
                }
            }
        }

        // Thirteen headers, matching the thirteen cells of both row shapes above. Widths are
        // passed as null, unlike the other two tables.
        return new TablaPdf(
            "Movimientos", subtitulo,
            new[]
            {
                "Lado", "Folio fiscal anticipo", "Serie-folio anticipo", "Documento", "Fecha", "Serie-folio",
                "Folio fiscal", "Forma de pago", "Moneda", "Total", "Aplicado al anticipo",
                "Cancelado", "Avisos"
            },
            new[] { false, false, false, false, false, false, false, false, false, true, true, false, false },
            filas,
            null,
            TamanoFuente: 8,
            RellenarAnchoUtil: false);
    }
}
