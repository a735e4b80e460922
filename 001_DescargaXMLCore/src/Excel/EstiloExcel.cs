using ClosedXML.Excel;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Estilo común de los libros que arma el producto. Las propiedades del
/// workbook llevan el nombre del producto como autor y empresa.
/// </summary>
internal static class EstiloExcel
{
    /// <summary>Autor con el que se firman todos los libros.</summary>
    public const string Autor = "PELTERIO Control Agent";

    /// <summary>
    /// Firma las propiedades internas del libro con el autor del producto.
    /// </summary>
    public static void Marcar(XLWorkbook libro)
    {
        // Author and Company both get the same constant in every workbook marked here.
        libro.Properties.Author = Autor;
        libro.Properties.Company = Autor;
    }

    /// <summary>Estilo del título de la hoja «Resumen».</summary>
    public static void Titulo(IXLCell celda)
    {
        celda.Style.Font.Bold = true;
        celda.Style.Font.FontSize = 14;
        celda.Style.Font.FontColor = XLColor.FromHtml("#14202E");
    }

    /// <summary>Encabezado de columna en blanco sobre azul.</summary>
    public static void Encabezado(IXLCell celda)
    {
        // Only font and fill are set; borders, alignment and width are left to each sheet.
        celda.Style.Font.Bold = true;
        celda.Style.Font.FontColor = XLColor.FromHtml("#FFFFFF");
        celda.Style.Fill.BackgroundColor = XLColor.FromHtml("#1766B0");
    }
}
