/*
 * Turns include/exclude list selections into a short label and query-string parameters. It also
 * builds selections from posted values for payment forms, uses, voucher types and counterpart
 * RFCs. Each builder passes the raw include and exclude values to SeleccionLista.De and keeps only
 * the values that CatalogoSat accepts.
 */
using System.Collections.Generic;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages;

namespace DescargaXML.Web.Pages;

public static class SeleccionListaWeb
{
    /// <summary>
    /// Shows at most three values plus a count of the rest. Example: Incluir with A,B,C,D,E gives
    /// "A, B, C +2"; Excluir gives the same text after "todas menos ".
    /// </summary>
    public static string Describir(SeleccionLista s) => s.Modo switch
    {
        ModoSeleccion.Incluir => string.Join(", ", s.Valores.Take(3))
                              + (s.Valores.Count > 3 ? $" +{s.Valores.Count - 3}" : ""),
        ModoSeleccion.Excluir => "todas menos " + string.Join(", ", s.Valores.Take(3))
                               + (s.Valores.Count > 3 ? $" +{s.Valores.Count - 3}" : ""),
        ModoSeleccion.Ninguna => "ninguna",
        _ => ""
    };

    /// <summary>
    /// Ninguna is sent as a single "incluidas=-" pair. Included or excluded values each become a
    /// URL-escaped pair under the matching name. Any other mode adds nothing.
    /// </summary>
    public static IEnumerable<string> Parametros(
        string incluidas, string excluidas, SeleccionLista s) => s.Modo switch
    {
        ModoSeleccion.Ninguna => [$"{incluidas}=-"],
        ModoSeleccion.Incluir => s.Valores.Select(v => $"{incluidas}={Uri.EscapeDataString(v)}"),
        ModoSeleccion.Excluir => s.Valores.Select(v => $"{excluidas}={Uri.EscapeDataString(v)}"),
        _ => []
    };

    /// <summary>
    /// "SIN" is kept along with the catalog payment-form keys.
    /// </summary>
    public static SeleccionLista Formas(
        IEnumerable<string> inc, IEnumerable<string> exc)
        => SeleccionLista.De(inc, exc).Filtrar(v => v == "SIN" || CatalogoSat.FormasPago.ContainsKey(v));

    public static SeleccionLista Usos(
        IEnumerable<string> inc, IEnumerable<string> exc)
        => SeleccionLista.De(inc, exc).Filtrar(v => CatalogoSat.UsosCfdi.ContainsKey(v));

    public static UsosPorSentido UsosPorLado(
        IEnumerable<string>? incEmitidas, IEnumerable<string>? excEmitidas,
        IEnumerable<string>? incRecibidas, IEnumerable<string>? excRecibidas,
        IEnumerable<string>? incViejo, IEnumerable<string>? excViejo)
    {
        // A side uses its own values when any of them is non-blank. Otherwise it falls back to the
        // incViejo/excViejo pair, so both sides can end up with the same selection.
        SeleccionLista Lado(IEnumerable<string>? inc, IEnumerable<string>? exc)
            => Trae(inc) || Trae(exc) ? Usos(inc!, exc!)
                                      : Usos(incViejo!, excViejo!);
        return new UsosPorSentido(Lado(incEmitidas, excEmitidas), Lado(incRecibidas, excRecibidas));
    }

    public static IEnumerable<string> ParametrosUsos(UsosPorSentido u)
        => Parametros("UsosEmitidas", "UsosEmitidasExcluidos", u.Emitidas)
           .Concat(Parametros("UsosRecibidas", "UsosRecibidasExcluidos", u.Recibidas));

    private static bool Trae(IEnumerable<string>? valores)
        => valores is not null && valores.Any(v => !string.IsNullOrWhiteSpace(v));

    public static SeleccionLista Tipos(
        IEnumerable<string> inc, IEnumerable<string> exc)
        => SeleccionLista.De(inc, exc).Filtrar(v => CatalogoSat.TiposComprobante.ContainsKey(v));

    /// <summary>
    /// A null inc counts as empty. A non-blank rfcViejo joins the included values and then goes
    /// through the same RFC check as the rest.
    /// </summary>
    public static SeleccionLista Contrapartes(
        IEnumerable<string> inc, IEnumerable<string> exc, string? rfcViejo)
    {
        List<string> valoresInc = [.. inc ?? []];
        if (!string.IsNullOrWhiteSpace(rfcViejo)) valoresInc.Add(rfcViejo);
        return SeleccionLista.De(valoresInc, exc)
                             .Filtrar(CatalogoSat.EsRfcValido);
    }
}
