/*
 * Builds the dispatch summary cards from a set of counts. Each card shows a formatted number and,
 * when its count is positive, a "Ver →" detail whose link comes from the caller's urlLista
 * delegate, given the filter to omit and the extra query text. Armar returns the pending-item
 * cards in a fixed order and adds the unassigned card only when alcanceTodos is set. Horas returns
 * three hour cards, or none when the result has no detail rows.
 */
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Web.Pages.Despacho;

/// <summary>Armado de las tarjetas del resumen, de la cola sobre la vista P (comentarios F33 y F34). Función pura.</summary>
public static class TarjetasDespacho
{
    /// <summary>
    /// "N0" adds group separators and no decimals in the current culture; under en-US, 1234 becomes
    /// "1,234".
    /// </summary>
    private static string N(int v) => v.ToString("N0");

    /// <summary>Tarjetas con sus detalles: con empresas cuando se piden (F34); la de sin responsable solo cuando el alcance abarca a todos.</summary>
    public static IReadOnlyList<TarjetaResumen> Armar(CifrasDespacho c, bool conEmpresas, bool alcanceTodos, Func<PaginaPendientesModel.OmitirPendientes, string, string> urlLista)
    {
        // Zero or negative counts yield no detail, so no link leads to an empty list.
        IReadOnlyList<DetalleTarjeta> Ver(int n, string texto, PaginaPendientesModel.OmitirPendientes omite, string extra) =>
            n <= 0 ? [] : [new DetalleTarjeta(texto, urlLista(omite, extra))];

        // The due-this-week note goes ahead of the overdue link and still shows when Vencidos is
        // zero.
        var semana = c.VencenSemana > 0 ? new DetalleTarjeta($"{N(c.VencenSemana)} vencen esta semana") : (DetalleTarjeta?)null;
        var vencidosDet = new List<DetalleTarjeta>();
        if (semana is not null) { vencidosDet.Add(semana); }
        vencidosDet.AddRange(Ver(c.Vencidos, "Ver →", PaginaPendientesModel.OmitirPendientes.Vencidos, "Vencidos=true"));

        // At zero, the first card shows "ninguno" instead of an empty detail. The company count is
        // shown only when conEmpresas is set and the count is positive.
        List<TarjetaResumen> tarjetas =
        [
            new("Atender primero", [new(N(c.AtenderPrimero))], c.AtenderPrimero == 0 ? [new("ninguno")] : Ver(c.AtenderPrimero, "Ver →", PaginaPendientesModel.OmitirPendientes.Prioritarios, "Prioritarios=true")),
            new("Abiertos", [new(N(c.Abiertos))], conEmpresas && c.Empresas > 0 ? [new($"en {N(c.Empresas)} {(c.Empresas == 1 ? "empresa" : "empresas")}")] : []),
            new("Alta severidad", [new(N(c.Altas))], Ver(c.Altas, "Ver →", PaginaPendientesModel.OmitirPendientes.Severidad, "Severidad=Alta")),
            new("Vencidos", [new(N(c.Vencidos))], vencidosDet)
        ];
        if (alcanceTodos)
        {
            tarjetas.Add(new("Sin responsable", [new(N(c.SinResponsable))], Ver(c.SinResponsable, "Ver →", PaginaPendientesModel.OmitirPendientes.Responsable, "Responsable=sin")));
        }
        // Pospuestos always comes last, after the optional unassigned card.
        tarjetas.Add(new("Pospuestos", [new(N(c.Pospuestos))], Ver(c.Pospuestos, "Ver →", PaginaPendientesModel.OmitirPendientes.VerPospuestos, "VerPospuestos=true")));
        return tarjetas;
    }

    /// <summary>Tarjetas de horas del despacho (solo administrador, F21b/F22).</summary>
    public static IReadOnlyList<TarjetaResumen> Horas(ResultadoHoras r) =>
        r.Detalle.Count == 0
            ? []
            : [
                new("Horas", [new(ServicioHoras.Formato(r.Total))], []),
                new("Clientes", [new(N(r.PorCliente.Count))], []),
                new("Personas", [new(N(r.PorUsuario.Count))], [])
            ];
}
