using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Lado WEB de la caja "de un solo tiro" del filtro de contraparte (texto alternativo a los
/// desplegables de la tabla). Si el texto no es un RFC de 12/13 caracteres se resuelve como
/// busqueda en lote (<see cref="ResolutorContraparte"/>); si no, se ignora la lista y se usa el
/// RFC en crudo. El resultado SUSTITUYE a los desplegables.
/// </summary>
public static class ContraparteFiltro
{
    /// <summary>Hay algo escrito en la caja (y no es solo espacios).</summary>
    public static bool Hay(string? texto)
        => !string.IsNullOrWhiteSpace(texto);

    /// <summary>
    /// True cuando el texto NO es un RFC valido (12 o 13 caracteres) y, por tanto, hay que
    /// resolverlo como busqueda en lote contra el catalogo.
    /// </summary>
    public static bool NecesitaLista(string? texto)
        => Hay(texto) && !CatalogoSat.EsRfcValido(texto);

    /// <summary>
    /// Resuelve el texto de la caja. Devuelve la seleccion resuelta, o null cuando la caja esta
    /// vacia. Solo carga la lista cuando el texto necesita resolverse como busqueda.
    /// </summary>
    public static async Task<SeleccionLista?> ResolverAsync(
        string? texto, IReadOnlyList<int> empresaIds,
        DateTime? desde, DateTime? hasta,
        ListaContrapartes lista, CancellationToken ct)
    {
        // An empty or whitespace box yields null, so Elegir falls back to the dropdowns.
        if (!Hay(texto))
            return null;

        IEnumerable<(string Rfc, string Nombre)> catalogo;
        if (NecesitaLista(texto))
        {
            IReadOnlyList<Contraparte> l = await lista.ObtenerAsync(
                empresaIds, desde, hasta, DateTime.Today, ct);
            catalogo = l.Select(c => (c.Rfc, c.Nombre));
        }
        else
        {
            // A valid RFC skips the list query entirely; the resolver receives an empty catalog.
            catalogo = [];
        }
        return ResolutorContraparte.Resolver(texto, catalogo);
    }

    /// <summary>
    /// Elige la seleccion efectiva de UNA contraparte: la resuelta si el campo tiene un solo
    /// tiro; si no, la armada con los desplegables.
    /// </summary>
    public static SeleccionLista Elegir(
        SeleccionLista? resuelta,
        IEnumerable<string> inc, IEnumerable<string> exc, string? rfcViejo)
        => resuelta ?? SeleccionListaWeb.Contrapartes(inc, exc, rfcViejo);

    /// <summary>
    /// Texto que se le deja a la caja tras pulsar "Aplicar": el propio texto si lo hay; si no, el
    /// unico valor incluido por el desplegable, o vacio.
    /// </summary>
    public static string TextoCaja(string? texto, SeleccionLista sel)
    {
        // Typed text wins over the dropdowns and is kept trimmed, the same way Describir shows it.
        if (Hay(texto))
            return texto!.Trim();

        // Only an Incluir selection with exactly one value fits back into the box; exclusions,
        // several values or none leave it empty.
        return sel.Modo != ModoSeleccion.Incluir || sel.Valores.Count != 1
            ? ""
            : sel.Valores[0];
    }

    /// <summary>
    /// Descripcion del filtro para la caja del informe: lo que se escribio de forma literal, o, si
    /// manda el desplegable, su descripcion habitual.
    /// </summary>
    public static string Describir(string? texto, SeleccionLista sel)
        => Hay(texto) ? $"\"{texto!.Trim()}\"" : SeleccionListaWeb.Describir(sel);
}
