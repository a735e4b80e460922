using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Reportes;

public static class ResolutorContraparte
{
    /// <summary>
    /// La contraparte se acepta como un RFC válido, que se toma tal cual en mayúsculas, o como
    /// texto, que se busca dentro del nombre o la clave del catálogo, sin acentos ni mayúsculas.
    /// </summary>
    public static SeleccionLista Resolver(string? texto,
        IEnumerable<(string Codigo, string? Nombre)> contrapartes)
    {
        var limpio = (texto ?? "").Trim();
        if (limpio.Length == 0) return SeleccionLista.Todas;
        // A valid RFC is returned uppercased without consulting the catalog, so it filters even
        // when it is absent there.
        if (CatalogoSat.EsRfcValido(limpio))
            return SeleccionLista.Incluir(new[] { limpio.ToUpperInvariant() });

        var buscada = Normalizar(limpio);
        // Text that matches nothing gives an empty inclusion list, not Todas.
        return SeleccionLista.Incluir(contrapartes
            .Where(c => Normalizar(c.Codigo).Contains(buscada)
                || Normalizar(c.Nombre ?? "").Contains(buscada))
            .Select(c => c.Codigo));
    }

    internal static string Normalizar(string texto)
    {
        // FormD splits "é" into "e" plus a combining mark, which the loop drops, so "Peña" becomes
        // "pena".
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().ToLowerInvariant();
    }
}
