/*
 * Turns a list of pending-item cards into one TablaPdf that both the PDF and the Excel exports
 * use. Pdf and Excel both delegate to Tabla, so any column change shows in both outputs. Headers,
 * column weights and the cells of every row are built in the same order and must stay aligned.
 */
using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;

namespace DescargaXML.Core.Pendientes;

/// <summary>La lista de pendientes como tabla, para el PDF y la hoja de Excel de la exportación.</summary>
public static class ExportacionPendientes
{
    public static TablaPdf Pdf(IReadOnlyList<TarjetaPendiente> tarjetas, IReadOnlyDictionary<int, DetalleRenglon> detalles,
        bool conEmpresa, string titulo, string subtitulo) => Tabla(tarjetas, detalles, conEmpresa, titulo, subtitulo);

    public static TablaPdf Excel(IReadOnlyList<TarjetaPendiente> tarjetas, IReadOnlyDictionary<int, DetalleRenglon> detalles,
        bool conEmpresa, string titulo, string subtitulo) => Tabla(tarjetas, detalles, conEmpresa, titulo, subtitulo);

    private static TablaPdf Tabla(IReadOnlyList<TarjetaPendiente> tarjetas, IReadOnlyDictionary<int, DetalleRenglon> detalles,
        bool conEmpresa, string titulo, string subtitulo)
    {
        var encabezados = new List<string>();
        var pesos = new List<double>();
        // The company columns come first in the headers, the weights and the rows, and the same
        // conEmpresa flag controls all three.
        if (conEmpresa) { encabezados.AddRange(["RFC", "Razón social"]); pesos.AddRange([2.2, 3.5]); }
        encabezados.AddRange(["Tipo", "Período", "Severidad", "Pendiente", "Detalle", "Estado", "Vence", "Responsable", "Horas"]);
        pesos.AddRange([2.5, 1.8, 1.3, 4.4, 4.4, 1.8, 1.6, 2.2, 1.1]);
        // Only Horas is right-aligned. The flags follow the header order, company columns
        // included.
        var derecha = encabezados.Select(e => e == "Horas").ToList();

        var filas = tarjetas.Select(t =>
        {
            var fila = new List<Celda>();
            if (conEmpresa) { fila.Add(t.Rfc); fila.Add(t.RazonSocial); }
            fila.Add(NombresPendiente.Tipo(t.Tipo));
            fila.Add(NombresPendiente.Periodo(t.Ejercicio, t.Periodo));
            fila.Add(t.Severidad.ToString());
            // Without a title the cell holds only the reason; otherwise an em dash joins the title
            // and the reason.
            fila.Add(string.IsNullOrWhiteSpace(t.Titulo) ? t.Motivo : t.Titulo + " — " + t.Motivo);
            // Detail is looked up by card Id, and a card without an entry gets an empty cell.
            fila.Add(detalles.TryGetValue(t.Id, out var d) ? d.Texto : "");
            fila.Add(Estado(t));
            // The due date goes out both as dd/MM/yyyy text and as a DateTime at midnight. A card
            // with no due date gets an empty cell.
            fila.Add(t.Vencimiento is { } v
                ? new Celda(v.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Fecha: v.ToDateTime(TimeOnly.MinValue))
                : new Celda(""));
            fila.Add(t.Responsable ?? "Sin responsable");
            // Hours carry both the text and the number with a "0.00" format, so 1.5 prints as
            // "1.50".
            fila.Add(new Celda(t.Horas.ToString("0.00", CultureInfo.InvariantCulture), t.Horas, Formato: "0.00"));
            return (IReadOnlyList<Celda>)fila;
        }).ToList();

        return new TablaPdf(titulo, subtitulo, encabezados, derecha, filas, pesos, TamanoFuente: 7, RellenarAnchoUtil: false);
    }

    /// <summary>
    /// Cerrado and ResueltoPorUsuario map directly. Any other state reads Pospuesto or Por atender,
    /// depending on the Pospuesto flag.
    /// </summary>
    private static string Estado(TarjetaPendiente t) => t.Estado switch
    {
        EstadoPendiente.Cerrado => "Cerrado",
        EstadoPendiente.ResueltoPorUsuario => "Resuelto",
        _ => t.Pospuesto ? "Pospuesto" : "Por atender",
    };
}
