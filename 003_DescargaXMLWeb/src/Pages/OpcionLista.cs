using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Opción de una lista de filtro: su valor, el texto que se muestra y el texto con el que se busca.
/// </summary>
public sealed record OpcionLista(string Valor, string Texto, string Busqueda);
