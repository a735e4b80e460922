using DescargaXML.Core.Almacen;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Shared;

/// <summary>
/// Respuesta de los handlers que entregan el PDF de un documento del almacén: el archivo, o un
/// 404 que dice por qué no está.
/// </summary>
public static class RespuestaPdf
{
    public static IActionResult Para(PageModel pagina, DescargaPdf? descarga)
    {
        if (descarga is null)
            return pagina.NotFound();

        var lectura = descarga.Lectura;
        if (lectura.Ok && lectura.Contenido is { } contenido)
            return pagina.File(contenido, "application/pdf", descarga.NombreArchivo);

        return pagina.NotFound(lectura.Estado switch
        {
            EstadoLectura.BorradoPorPlazo => lectura.MesesPlazo is { } m
                ? $"El PDF se borró por plazo de {m} meses."
                : "El PDF se borró por plazo de conservación.",
            EstadoLectura.NoDisponible => "El SAT ya no lo entrega, así que el PDF no está disponible.",
            _ => "El PDF no está en el almacén de documentos.",
        });
    }
}
