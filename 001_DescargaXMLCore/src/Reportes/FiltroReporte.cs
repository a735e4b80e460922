using System.Linq;
using System.Linq.Expressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;
public sealed record FiltroReporte(
    IReadOnlyList<int> EmpresaIds,
    DateTime FechaInicio,
    DateTime FechaFin)
{
    public string? MetodoPago { get; init; }
    public SeleccionLista FormasPago { get; init; } = SeleccionLista.Todas;
    public UsosPorSentido UsosCfdi { get; init; } = UsosPorSentido.Todas;
    public SeleccionLista TiposComprobante { get; init; } = SeleccionLista.Todas;
    public SeleccionLista Contrapartes { get; init; } = SeleccionLista.Todas;
    public EstatusCfdiFiltro Estatus { get; init; }
    public ContabilizadoFiltro Contabilizado { get; init; }
    /// <summary>
    /// An empty company id list means no company restriction.
    /// </summary>
    public static FiltroReporte Todas(DateTime inicio, DateTime fin) =>
        new(Array.Empty<int>(), inicio, fin);

    public static FiltroReporte De(int empresaId, DateTime inicio, DateTime fin) =>
        new(new[] { empresaId }, inicio, fin);
}
public static class FiltrosCfdi
{
    public static IQueryable<CfdiDescargado> PorMetodoPago(this IQueryable<CfdiDescargado> consulta, string? metodo) => metodo switch
    {
        "PUE" => consulta.Where(c => (c.TipoComprobante == "I" || c.TipoComprobante == "E")
            && (c.MetodoPago == "PUE" || c.MetodoPago == null)),
        "PPD" => consulta.Where(c => (c.TipoComprobante == "I" || c.TipoComprobante == "E")
            && c.MetodoPago == "PPD"),
        _ => consulta,
    };
    public static IQueryable<CfdiDescargado> PorDocumento(this IQueryable<CfdiDescargado> consulta, string texto)
    {
        var b = BusquedaDocumento.Interpretar(texto);
        string valor = b.Valor;
        return b.Tipo switch
        {
            TipoBusquedaDocumento.UuidExacto => consulta.Where(c => c.Uuid == valor),
            TipoBusquedaDocumento.PrefijoUuid => consulta.Where(c => c.Uuid.StartsWith(valor)),
            TipoBusquedaDocumento.Documento => consulta.Where(c =>
                (c.Folio ?? "").Replace("-", "").Replace(" ", "").ToUpper() == valor
                || ((c.Serie ?? "") + (c.Folio ?? "")).Replace("-", "").Replace(" ", "").ToUpper() == valor),
            _ => consulta,
        };
    }

    public static IQueryable<CfdiDescargado> PorEstatus(this IQueryable<CfdiDescargado> consulta, EstatusCfdiFiltro estatus) => estatus switch
    {
        EstatusCfdiFiltro.Vigentes => consulta.Where(c => !c.EsCancelado),
        EstatusCfdiFiltro.Cancelados => consulta.Where(c => c.EsCancelado),
        _ => consulta,
    };

    /// <summary>
    /// Direction is judged against the owning company's RFC, so a document the company issued to
    /// itself passes both Emitidas and Recibidas.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorSentido(this IQueryable<CfdiDescargado> consulta, SentidoFiltro sentido) => sentido switch
    {
        SentidoFiltro.Emitidas => consulta.Where(c => c.RfcEmisor == c.Empresa.Rfc),
        SentidoFiltro.Recibidas => consulta.Where(c => c.RfcReceptor == c.Empresa.Rfc),
        _ => consulta,
    };
}
