using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Claves y conteos de las tarjetas resumen del tablero de Constancias:
/// Listas, Fallaron y Pendientes.
/// </summary>
public static class TarjetasConstancias
{
    /// <summary>
    /// These keys are the filter values passed to urlSoloCon and Coincide. A new key needs its own
    /// case in Coincide, or it matches nothing, and in TextoVacio, or it gets the pending text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Claves = new Dictionary<string, string>
    {
        ["fallo"] = "Falló",
        ["pendiente"] = "Pendiente del mes",
    };

    public static string TextoVacio(string clave) => clave switch
    {
        "fallo" => "Ninguna constancia falló este mes",
        _ => "Ninguna constancia pendiente este mes",
    };

    /// <summary>
    /// "pendiente" depends on enum order: every EstadoMes value declared up to EnProceso counts,
    /// so reordering the enum changes this card.
    /// </summary>
    public static bool Coincide(EstadoConstanciaEmpresa e, string clave) => clave switch
    {
        "fallo" => e.Estado is EstadoMes.FallidaReintentaManana or EstadoMes.FallidaSinIntentos,
        "pendiente" => e.Estado <= EstadoMes.EnProceso,
        _ => false,
    };

    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<EstadoConstanciaEmpresa> empresas, Func<string, string?> urlSoloCon)
    {
        // Each company has one state, so it counts at most once per key; the figure and the
        // company count are therefore the same number.
        int Cuenta(string clave) => empresas.Count(e => Coincide(e, clave));
        return
        [
            TarjetaConteo.Informativa("Listas este mes",
                empresas.Count(e => e.Estado == EstadoMes.Lista), $"de {empresas.Count} empresas"),
            TarjetaConteo.Armar("Fallaron", Cuenta("fallo"), Cuenta("fallo"), urlSoloCon("fallo")),
            TarjetaConteo.Armar("Pendientes", Cuenta("pendiente"), Cuenta("pendiente"), urlSoloCon("pendiente")),
        ];
    }
}
