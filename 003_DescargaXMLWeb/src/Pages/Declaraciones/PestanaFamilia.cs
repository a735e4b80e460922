using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages.Declaraciones;

/// <summary>
/// Una pestaña por familia de declaraciones: su título, su dirección y si es la activa.
/// </summary>
public sealed record PestanaFamilia(
    FamiliaDeclaracion Familia,
    string Titulo,
    string Url,
    bool Activa);
