using DescargaXML.Core.PortalSat;
using DescargaXML.Web.Pages.Opiniones;
using DescargaXML.Web.Pages.Reportes.Tarjetas;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Claves de las tarjetas resumen de la grilla de opiniones (SAT + IMSS) y sus
/// filtros. Precalculadas en el servidor sobre la matriz completa filtrada.
/// </summary>
public static class TarjetasOpiniones
{
    public static readonly IReadOnlyDictionary<string, string> Claves = new Dictionary<string, string>
    {
        ["negativa"] = "Opinión negativa",
        ["fallo"] = "Falló",
        ["pendiente"] = "Pendiente del mes",
    };

    public static string TextoVacio(string clave) => clave switch
    {
        "negativa" => "Ninguna empresa con opinión negativa este mes",
        "fallo" => "Ninguna empresa falló este mes",
        _ => "Ninguna empresa pendiente este mes",
    };

    /// <summary>
    /// "pendiente" depends on declaration order: every state declared up to EnProceso
    /// counts, so reordering EstadoMesOpinion changes this card.
    /// </summary>
    public static bool Coincide(EstadoMesOpinion s, string clave) => clave switch
    {
        "negativa" => s is EstadoMesOpinion.Negativa,
        "fallo" => s is EstadoMesOpinion.FallidaReintentaManana or EstadoMesOpinion.FallidaSinIntentos,
        "pendiente" => s <= EstadoMesOpinion.EnProceso,
        _ => false,
    };

    /// <summary>
    /// A company matches when either its SAT or its IMSS state matches.
    /// </summary>
    public static bool Coincide(FilaOpiniones f, string clave) =>
        Coincide(f.Sat.Estado, clave) || Coincide(f.Imss.Estado, clave);

    /// <summary>
    /// Arma las tarjetas sobre la matriz completa filtrada. Los conteos son de
    /// renglón (SAT + IMSS), no de empresa; Positivas queda informativa sobre la
    /// base de renglones.
    /// </summary>
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<FilaOpiniones> filas, Func<string, string> urlSoloCon)
    {
        // SAT and IMSS are counted separately. A company that failed in both counts as 2 renglones
        // but 1 empresa.
        int Renglones(string clave) =>
            filas.Count(f => Coincide(f.Sat.Estado, clave)) + filas.Count(f => Coincide(f.Imss.Estado, clave));
        int Empresas(string clave) => filas.Count(f => Coincide(f, clave));

        // Negatives are counted per source so the detail can show the split.
        int negSat = filas.Count(f => Coincide(f.Sat.Estado, "negativa"));
        int negImss = filas.Count(f => Coincide(f.Imss.Estado, "negativa"));
        var negativas = TarjetaConteo.Armar(
            "Negativas", negSat + negImss, Empresas("negativa"), urlSoloCon("negativa"));
        // Only when there is at least one negative, the first detail entry from
        // TarjetaConteo.Armar is replaced by the split. For example, 3 SAT and 1 IMSS reads "3 SAT
        // · 1 IMSS".
        if (negSat + negImss > 0)
            negativas = negativas with
            {
                Detalle = negativas.Detalle.Skip(1)
                    .Prepend(new($"{negSat} SAT · {negImss} IMSS"))
                    .ToList(),
            };
        int positivas = filas.Count(f => f.Sat.Estado == EstadoMesOpinion.Positiva)
            + filas.Count(f => f.Imss.Estado == EstadoMesOpinion.Positiva);
        // Every company contributes two renglones, so 10 companies give a base of "de 20
        // renglones".
        return
        [
            negativas,
            TarjetaConteo.Armar("Fallaron", Renglones("fallo"), Empresas("fallo"), urlSoloCon("fallo")),
            TarjetaConteo.Armar("Pendientes del mes", Renglones("pendiente"), Empresas("pendiente"), urlSoloCon("pendiente")),
            TarjetaConteo.Informativa("Positivas", positivas, $"de {filas.Count * 2} renglones (SAT e IMSS)"),
        ];
    }
}
