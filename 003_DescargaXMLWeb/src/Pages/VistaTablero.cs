/*
 * Turns a year's dashboard data into one view object and serializes it to JSON. Crear projects
 * monthly netos, IVA and the top counterparties into lists whose positions line up, with one link
 * built by LigasTablero per point, and Serializar writes the result.
 */
using System.Text.Json;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

// Forma del panel: las series de cada gráfica (meses y valores de netos,
// nómina e IVA), sus ligas por mes generadas con LigasTablero y el top de
// clientes y proveedores con la liga de cada contraparte.
public sealed record VistaTablero(
    IReadOnlyList<string> Meses,
    IReadOnlyList<decimal> FacturasEmitidas,
    IReadOnlyList<decimal> NotasEmitidas,
    IReadOnlyList<decimal> NominaEmitida,
    IReadOnlyList<decimal> FacturasRecibidas,
    IReadOnlyList<decimal> NotasRecibidas,
    IReadOnlyList<string> LigasEmitidos,
    IReadOnlyList<string> LigasRecibidos,
    IReadOnlyList<decimal> IvaTrasladado,
    IReadOnlyList<decimal> IvaAcreditable,
    IReadOnlyList<string> LigasIva,
    SerieTop Clientes,
    SerieTop Proveedores)
{
    /// <summary>
    /// A null, empty or whitespace name gives the RFC alone; otherwise both are joined, as in "RFC
    /// — Nombre".
    /// </summary>
    public static string Etiqueta(FilaTop f) =>
        string.IsNullOrWhiteSpace(f.Nombre) ? f.Rfc : $"{f.Rfc} — {f.Nombre}";

    /// <summary>
    /// usos and importacion only pass through to LigasTablero. IVA series come from d.Iva, not
    /// d.Netos, so their length can differ from Meses.
    /// </summary>
    public static VistaTablero Crear(DatosTablero d, int empresaId,
                                     UsosPorSentido usos = null, bool importacion = true)
    {
        // The label, amount and link lists follow t.Filas in the same order, so index i is the
        // same counterparty in all three; clientes picks the side LigasTablero.Top links to.
        SerieTop serie(TopContrapartes t, bool clientes) =>
            new(Etiquetas: t.Filas.Select(Etiqueta).ToList(),
                Importes: t.Filas.Select(f => f.Importe).ToList(),
                Ligas: t.Filas.Select(f => LigasTablero.Top(empresaId, d, clientes, f.Rfc, usos)).ToList());

        // [..3] keeps the first three characters of the month name, so "Enero" would become "Ene";
        // a name shorter than three characters throws.
        return new(Meses: d.Netos.Select(n => IndexModel.NombreMes(n.Mes)[..3]).ToList(),
            FacturasEmitidas: d.Netos.Select(n => n.FacturasEmitidas).ToList(),
            NotasEmitidas: d.Netos.Select(n => n.NotasEmitidas).ToList(),
            NominaEmitida: d.Netos.Select(n => n.NominaEmitida).ToList(),
            FacturasRecibidas: d.Netos.Select(n => n.FacturasRecibidas).ToList(),
            NotasRecibidas: d.Netos.Select(n => n.NotasRecibidas).ToList(),
            LigasEmitidos: d.Netos.Select(n => LigasTablero.Netos(empresaId, d.Anio, n.Mes, true, usos)).ToList(),
            LigasRecibidos: d.Netos.Select(n => LigasTablero.Netos(empresaId, d.Anio, n.Mes, false, usos)).ToList(),
            IvaTrasladado: d.Iva.Select(i => i.Trasladado).ToList(),
            IvaAcreditable: d.Iva.Select(i => i.Acreditable).ToList(),
            LigasIva: d.Iva.Select(i => LigasTablero.IvaMes(empresaId, d.Anio, i.Mes, usos, importacion)).ToList(),
            Clientes: serie(d.Clientes, true),
            Proveedores: serie(d.Proveedores, false));
    }

    // Serializa con los valores por omisión web de System.Text.Json (camel case).
    public static string Serializar(VistaTablero v) => JsonSerializer.Serialize(v, Opciones);

    /// <summary>
    /// Built once and reused by every Serializar call.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones =
        new(JsonSerializerDefaults.Web);
}
