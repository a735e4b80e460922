/*
 * Builds the hours report workbook from a ResultadoHoras and returns it as the bytes of the saved
 * file. The "Resumen" sheet gets a title row and then three stacked blocks (by client, by user, by
 * type) written by Bloque, which returns the next free row so the caller can place the following
 * block. The "Detalle" sheet has a fixed header and one row per detail record.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Despacho;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Hoja de Excel del reporte de horas: el resumen por cliente, usuario y
/// tipo y, en una segunda hoja, el detalle de cada registro.
/// </summary>
public static class GeneradorExcelHoras
{
    private const string FormatoHoras = "0.00";
    private const string FormatoFecha = "yyyy-mm-dd";

    /// <summary>Excel del resumen y del detalle del reporte.</summary>
    public static byte[] Generar(ResultadoHoras r)
    {
        using XLWorkbook libro = new();
        EstiloExcel.Marcar(libro);

        IXLWorksheet resumen = libro.AddWorksheet("Resumen");
        int f = 1;
        IXLCell titulo = resumen.Cell(f++, 1);
        titulo.SetValue(
            $"Horas del {r.Filtro.Desde:dd/MM/yyyy} al {r.Filtro.Hasta:dd/MM/yyyy} · total {r.Total:0.00}");
        EstiloExcel.Titulo(titulo);
        // Leaves row 2 empty, so the first block header lands on row 3.
        f++;

        f = Bloque(resumen, f, "Cliente", r.PorCliente, "RFC");
        // The + 1 leaves one blank row between blocks: a client block with 2 totals fills rows 3
        // to 5, returns 6, and the user header goes on row 7.
        f = Bloque(resumen, f + 1, "Usuario", r.PorUsuario, "Equipo");
        Bloque(resumen, f + 1, "Tipo de pendiente", r.PorTipo, null);
        resumen.Columns().AdjustToContents();

        IXLWorksheet detalle = libro.AddWorksheet("Detalle");
        string[] cabecera =
            ["Fecha", "RFC", "Cliente", "Pendiente", "Tipo", "Usuario", "Horas", "Nota", "Equipo"];
        for (int i = 0; i < cabecera.Length; i++)
        {
            detalle.Cell(1, i + 1).SetValue(cabecera[i]);
            EstiloExcel.Encabezado(detalle.Cell(1, i + 1));
        }
        int n = 2;
        foreach (DetalleHora d in r.Detalle)
        {
            // The DateOnly becomes a midnight DateTime so the cell holds a real date that
            // FormatoFecha can format.
            detalle.Cell(n, 1).SetValue(d.Fecha.ToDateTime(TimeOnly.MinValue));
            detalle.Cell(n, 1).Style.NumberFormat.Format = FormatoFecha;
            detalle.Cell(n, 2).SetValue(d.Rfc);
            detalle.Cell(n, 3).SetValue(d.RazonSocial);
            detalle.Cell(n, 4).SetValue(d.Pendiente);
            detalle.Cell(n, 5).SetValue(d.Tipo);
            detalle.Cell(n, 6).SetValue(d.Usuario);
            detalle.Cell(n, 7).SetValue(d.Horas);
            detalle.Cell(n, 7).Style.NumberFormat.Format = FormatoHoras;
            // A null note or team is written as empty text.
            detalle.Cell(n, 8).SetValue(d.Nota ?? "");
            detalle.Cell(n, 9).SetValue(d.Equipo ?? "");
            n++;
        }
        detalle.Columns().AdjustToContents();

        using MemoryStream flujo = new();
        libro.SaveAs(flujo);
        return flujo.ToArray();
    }

    /// <summary>
    /// Writes the header at fila and one row per total, returning the row just after the last
    /// total. Without tituloDetalle the block has 3 columns; with it, the detail goes in column 2
    /// and the rest shift right.
    /// </summary>
    private static int Bloque(
        IXLWorksheet hoja, int fila, string titulo, IReadOnlyList<TotalHoras> totales, string? tituloDetalle)
    {
        string[] cabecera = tituloDetalle is null
            ? [titulo, "Horas", "Capturas"]
            : [titulo, tituloDetalle, "Horas", "Capturas"];
        for (int i = 0; i < cabecera.Length; i++)
        {
            hoja.Cell(fila, i + 1).SetValue(cabecera[i]);
            EstiloExcel.Encabezado(hoja.Cell(fila, i + 1));
        }
        fila++;
        foreach (TotalHoras t in totales)
        {
            int c = 1;
            hoja.Cell(fila, c++).SetValue(t.Nombre);
            if (tituloDetalle is not null)
            {
                hoja.Cell(fila, c++).SetValue(t.Detalle ?? "");
            }
            // c is not advanced here, so the format below applies to this same Horas cell before
            // moving on to Capturas.
            hoja.Cell(fila, c).SetValue(t.Horas);
            hoja.Cell(fila, c++).Style.NumberFormat.Format = FormatoHoras;
            hoja.Cell(fila, c).SetValue(t.Capturas);
            fila++;
        }
        return fila;
    }
}
