using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Modelo de la partial del selector de empresas: las empresas disponibles, las que vienen
/// marcadas y el nombre del input oculto.
/// </summary>
public sealed record SelectorEmpresasModel(
    IReadOnlyList<Empresa> Empresas,
    IReadOnlyList<int> Seleccionadas,
    string Nombre = "EmpresaIds");
