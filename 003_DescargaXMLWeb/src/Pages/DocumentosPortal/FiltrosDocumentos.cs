using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>La fuente de verdad de los filtros de /DocumentosPortal (año, empresas, <b>SoloCon</b>…) como
/// query-string RELATIVA, para que todos los enlaces que la usan compartan el mismo estado y la URL resultante
/// sea idéntica.</summary>
/// <param name="Ruta">La página y su base: /DocumentosPortal/Recibidos, …/Emitidos, …/Diagnostico.</param>
/// <param name="Extras">Pares clave=valor EXTRA que se conservan en la URL y que NO son filtro: no se
/// muestran como chip ni se cuentan en el total.</param>
public sealed record FiltrosDocumentos(
    string Ruta, int Anio, IReadOnlyList<int> EmpresaIds, string? SoloCon, IReadOnlyList<string> Extras)
{
    /// <summary>Query-string sin barra inicial con todos estos filtros y, si lo hay, los extras.</summary>
    /// <param name="sinEmpresas">Omitir las empresas.</param>
    /// <param name="sinSoloCon">Omitir SoloCon.</param>
    public string Query(bool sinEmpresas = false, bool sinSoloCon = false)
    {
        // Filtrado=true and the year always go first and the parts always keep this order, so two
        // links with the same filters give the same string.
        List<string> partes = ["Filtrado=true", $"Anio={Anio}"];
        // Distinct drops repeated company ids, so a duplicated id appears once; an empty list adds
        // no company pairs.
        if (!sinEmpresas) partes.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));
        // Extras are appended exactly as given, so each must already be an encoded key=value pair.
        partes.AddRange(Extras);
        // A null or empty SoloCon adds nothing. UrlSoloCon passes sinSoloCon so the key never
        // appears twice.
        if (!sinSoloCon && !string.IsNullOrEmpty(SoloCon))
            partes.Add("SoloCon=" + Uri.EscapeDataString(SoloCon));
        return string.Join("&", partes);
    }

    /// <summary>La URL de estos filtros: página + un Query.</summary>
    public string Url(bool sinEmpresas = false, bool sinSoloCon = false)
        => Ruta + "?" + Query(sinEmpresas, sinSoloCon);

    /// <summary>Esta URL pero restringida a una celda/empresa, para los enlaces de diagnóstico de la tabla.</summary>
    public string UrlSoloCon(string clave)
        => Url(sinSoloCon: true) + "&SoloCon=" + Uri.EscapeDataString(clave);

    /// <summary>El resumen de los filtros para la vista: los fijos van delante, los de empresas después y el
    /// de celda al final. Cada chip lleva la URL que quita solo su filtro.</summary>
    public FiltrosResumenModel Resumen(
        IReadOnlyList<Empresa> empresas, IReadOnlyList<ChipFiltro> fijos, string? textoSoloCon, bool filtrado)
    {
        List<ChipFiltro> chips = [.. fijos];
        List<int> ids = EmpresaIds.Distinct().ToList();
        // One company shows its Rfc, or its bare id when that company isn't in the list passed in.
        if (ids.Count == 1)
            chips.Add(new ChipFiltro(
                "Empresa: " + (empresas.FirstOrDefault(e => e.Id == ids[0])?.Rfc ?? ids[0].ToString()),
                Url(sinEmpresas: true)));
        else if (ids.Count > 1)
            chips.Add(new ChipFiltro($"Empresas: {ids.Count}", Url(sinEmpresas: true)));
        // The cell chip depends only on textoSoloCon, not on SoloCon being set.
        if (textoSoloCon is not null)
            chips.Add(new ChipFiltro("Solo con: " + textoSoloCon, Url(sinSoloCon: true)));
        // Only chips with a removal URL count toward the total, and the total is 0 when not
        // filtered.
        return new FiltrosResumenModel(
            chips, "dx-filtros", filtrado ? chips.Count(c => c.UrlQuitar is not null) : 0, false, Ruta);
    }

    /// <summary>La caja de "no hay coincidencias": quita SoloCon SIN tocar las empresas ni el año.</summary>
    public ListaVaciaModel SinCoincidencias(string texto)
        => new(texto, "Quita el filtro para ver todas las empresas.", "Quitar filtro", Url(sinSoloCon: true));
}
