using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Un CFDI tal como lo devuelve el MCP, con la moneda original <b>y</b> el importe convertido a pesos
/// conservados aparte. Nunca se expone el XML completo: solo los datos fiscales y financieros que el
/// sistema ya guardó.
/// </summary>
public sealed record CfdiMcp(
    int Id,
    string Uuid,
    string Sentido,
    DateTime Fecha,
    DateTime? FechaEmision,
    string Tipo,
    string? Serie,
    string? Folio,
    string RfcEmisor,
    string? NombreEmisor,
    string RfcReceptor,
    string? NombreReceptor,
    string? Moneda,
    decimal? TipoCambio,
    decimal? Subtotal,
    decimal? Total,
    decimal? TotalMxn,
    string? MetodoPago,
    string? FormaPago,
    string? UsoCfdi,
    bool Cancelado,
    string? Aviso
)
{
    /// <summary>
    /// Construye la vista MCP desde la fila persistida. <c>TotalMxn</c> sale de
    /// <see cref="ImportesHistorial.Importes"/>; no se prorratea ni se infiere. Cuando es <c>null</c>
    /// (moneda extranjera sin tipo de cambio) la suma general no puede incorporarla y <c>Aviso</c>
    /// lo dice, en vez de omitirla en silencio.
    /// </summary>
    public static CfdiMcp Desde(CfdiDescargado c, string rfcEmpresa)
    {
        // Dates, currency, exchange rate and amounts all come from this one result rather than
        // from the row, so they stay consistent with each other.
        var im = ImportesHistorial.Importes(c);
        // The warning depends only on a missing peso total, and a non-null TotalMxn always leaves
        // Aviso null.
        var aviso = im.TotalMxn is null
            ? "Moneda extranjera sin tipo de cambio: no se calculó el total en MXN y no se suma."
            : null;

        // Direction is decided only by an exact, case-sensitive match of the issuer RFC against
        // the company RFC, so anything else, including a case difference, is reported as
        // "recibido".
        return new CfdiMcp(
            Id: c.Id,
            Uuid: c.Uuid,
            Sentido: c.RfcEmisor == rfcEmpresa ? "emitido" : "recibido",
            Fecha: im.Fecha,
            FechaEmision: im.FechaEmision,
            Tipo: c.TipoComprobante,
            Serie: c.Serie,
            Folio: c.Folio,
            RfcEmisor: c.RfcEmisor,
            NombreEmisor: c.NombreEmisor,
            RfcReceptor: c.RfcReceptor,
            NombreReceptor: c.NombreReceptor,
            Moneda: im.Moneda,
            TipoCambio: im.TipoCambio,
            Subtotal: im.Subtotal,
            Total: im.Total,
            TotalMxn: im.TotalMxn,
            MetodoPago: c.MetodoPago,
            FormaPago: c.FormaPago,
            UsoCfdi: c.UsoCfdi,
            Cancelado: c.EsCancelado,
            Aviso: aviso);
    }
}
