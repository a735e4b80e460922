using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Clasifica a cada empresa del Resumen de contabilidad en renglones de una tarjeta
/// de conteo, con el mismo significado que tendría como filtro de esa página.
/// </summary>
public static class TarjetasContabilidad
{
    /// <summary>
    /// Armar builds one card per entry here, so adding a key adds a card. Each key also needs a
    /// case in Coincide, or it matches nothing, and in TextoVacio, or it gets the no-response text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Claves = new Dictionary<string, string>
    {
        ["rechazado"] = "Rechazados",
        ["faltabalanza"] = "Falta balanza",
        ["sinrevisar"] = "Sin revisar",
        ["recibido"] = "Recibidos sin respuesta",
    };

    public static string TextoVacio(string clave, int anio) => clave switch
    {
        "rechazado" => $"Ninguna empresa con envíos rechazados en {anio}",
        "faltabalanza" => $"Ninguna empresa sin balanza en {anio}",
        "sinrevisar" => $"Ninguna empresa sin revisar en {anio}",
        _ => $"Ninguna empresa con envíos sin respuesta en {anio}",
    };

    private static bool Tiene(CeldaContabilidad c, EstatusEnvioContabilidad s)
        => c.Etiquetas.Any(e => e.Estatus == s);

    /// <summary>
    /// Excluded cells never match any key, so they count toward no card, including Aceptados.
    /// </summary>
    public static bool Coincide(CeldaContabilidad c, string clave)
        => c.Excluida is null && clave switch
        {
            "rechazado" => Tiene(c, EstatusEnvioContabilidad.Rechazado),
            "faltabalanza" => c.FaltaBalanza,
            "sinrevisar" => c.SinRevisar,
            "recibido" => Tiene(c, EstatusEnvioContabilidad.Recibido),
            _ => false,
        };

    /// <summary>
    /// A company matches when any one of its cells matches.
    /// </summary>
    public static bool Coincide(FilaContabilidadEmpresa f, string clave)
        => f.Celdas.Any(c => Coincide(c, clave));

    /// <summary>
    /// Cada tarjeta cuenta las celdas que coinciden con su clave; el renglón
    /// "en N empresas" de debajo cuenta empresas distintas.
    /// </summary>
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<FilaContabilidadEmpresa> filas, Func<string, string?> urlSoloCon)
    {
        // The figure counts cells but the line below counts companies: one company with three
        // rejected months adds 3 to the figure and 1 to the company count.
        var renglones = Claves.Select(k => TarjetaConteo.Armar(k.Value,
            filas.Sum(f => f.Celdas.Count(c => Coincide(c, k.Key))),
            filas.Count(f => Coincide(f, k.Key)), urlSoloCon(k.Key))).ToList();
        // "Aceptados" es un total sin enlace: es el equivalente a la
        // tarjeta "Listas" del tablero de constancias.
        renglones.Add(TarjetaConteo.Informativa("Aceptados",
            filas.Sum(f => f.Celdas.Count(c => c.Excluida is null && Tiene(c, EstatusEnvioContabilidad.Aceptado))), null));
        return renglones;
    }
}
