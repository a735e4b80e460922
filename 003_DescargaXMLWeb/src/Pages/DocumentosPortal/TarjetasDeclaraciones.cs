using DescargaXML.Core.Declaraciones;
using DescargaXML.Web.Pages.Reportes.Tarjetas;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Claves de las tarjetas resumen de la grilla de declaraciones y sus filtros de
/// la matriz. Precalculadas en el servidor sobre toda la matriz filtrada (no
/// solo la página visible), para que las cifras valgan aunque haya paginado.
/// </summary>
public static class TarjetasDeclaraciones
{
    /// <summary>Clave de tarjeta → etiqueta del estado de aviso filtrado.</summary>
    public static readonly IReadOnlyDictionary<string, string> Claves = new Dictionary<string, string>
    {
        ["faltadeclarar"] = "Falta declarar",
        ["faltapago"] = "Falta pago",
        ["sinrevisar"] = "Sin revisar o falló",
        ["sinpdf"] = "Sin PDF",
    };

    /// <summary>
    /// Any key other than the first three falls through to the "Sin PDF" text, so an unknown key
    /// still gets a message.
    /// </summary>
    public static string TextoVacio(string clave, int anio) => clave switch
    {
        "faltadeclarar" => $"Ninguna empresa con declaraciones por presentar en {anio}",
        "faltapago" => $"Ninguna empresa con pagos pendientes en {anio}",
        "sinrevisar" => $"Ninguna empresa sin revisar ni con fallas en {anio}",
        _ => $"Ninguna empresa con declaraciones sin PDF en {anio}",
    };

    /// <summary>
    /// ¿La celda de un año entra en la tarjeta? "Sin revisar o falló" junta las
    /// celdas sin revisar y las fallidas; "Sin PDF" cuenta las celdas sin su
    /// declaración descargada, salvo las que no tienen nada que descargar.
    /// </summary>
    public static bool Coincide(CeldaDeclaracion c, string clave) => clave switch
    {
        "faltadeclarar" => c.Resultado.Estado == EstadoCelda.FaltaDeclarar,
        "faltapago" => c.Resultado.Estado == EstadoCelda.FaltaPago,
        "sinrevisar" => c.Resultado.Estado is EstadoCelda.SinRevisar or EstadoCelda.Fallo,
        "sinpdf" => c.SinPdf && c.Resultado.Estado is not (EstadoCelda.NoAplica or EstadoCelda.Excluida),
        _ => false,
    };

    /// <summary>
    /// A row matches when at least one of its year cells does; a row with no cells never matches.
    /// </summary>
    public static bool Coincide(FilaDeclaraciones f, string clave) => f.Celdas.Any(c => Coincide(c, clave));

    /// <summary>Arma las cuatro tarjetas + "En orden" sobre la matriz completa.</summary>
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<FilaDeclaraciones> filas, Func<string, string> urlSoloCon)
    {
        // Each card carries two counts: matching cells (one per year) and rows with at least one.
        // For example, one company pending in two years gives 2 cells and 1 row.
        var tarjetas = Claves.Select(k => TarjetaConteo.Armar(
            k.Value,
            filas.Sum(f => f.Celdas.Count(c => Coincide(c, k.Key))),
            filas.Count(f => Coincide(f, k.Key)),
            urlSoloCon(k.Key))).ToList();
        // Counts only EnOrden cells and has no link. An EnOrden cell can also count under "Sin
        // PDF", so the cards need not add up to the cell total.
        tarjetas.Add(TarjetaConteo.Informativa(
            "En orden", filas.Sum(f => f.Celdas.Count(c => c.Resultado.Estado == EstadoCelda.EnOrden))));
        return tarjetas;
    }
}
