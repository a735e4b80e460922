/*
 * Turns a downloaded CFDI into one spreadsheet row, summing its tax lines into fixed buckets by
 * kind, tax code and IVA rate, and adding MXN subtotal, total and a status label. Crear takes the
 * company RFC from cfdi.Empresa, so EmpresasLigeras.AsignarAsync can fill that navigation
 * beforehand with a lightweight untracked company record. Encabezados must keep the same order and
 * count (29) as the row's positional parameters.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

///  <summary>Una fila del detalle de CFDI en Excel, con los importes en MXN.</summary>
public sealed record DetalleCfdiFila(
    string Empresa,
    string Uuid,
    DateTime Fecha,
    string Tipo,
    string Lado,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NombreReceptor,
    string FormaPago,
    string UsoCfdi,
    string MetodoPago,
    string Moneda,
    decimal? TipoCambio,
    decimal? SubtotalMxn,
    decimal Iva16, decimal Iva8, decimal IvaOtrasTasas,
    decimal Base16, decimal Base8, decimal BaseTasa0, decimal BaseExenta,
    decimal Ieps, decimal IvaRetenido, decimal IsrRetenido,
    decimal? TotalMxn,
    string Estatus, string EstadoDalriren, string Excluido);

public static class DetalleCfdiExcel
{
    ///  <summary>Encabezados del detalle, en el mismo orden que las columnas de <see cref="DetalleCfdiFila"/>.</summary>
    public static readonly IReadOnlyList<string> Encabezados =
    [
        "Empresa", "UUID", "Fecha", "Tipo", "Emitida/Recibida", "RFC emisor", "Nombre emisor", "RFC receptor", "Nombre receptor",
        "Forma de pago", "Uso del CFDI", "Método", "Moneda", "Tipo de cambio", "Subtotal MXN",
        "IVA 16%", "IVA 8%", "IVA otras tasas", "Base 16%", "Base 8%", "Base tasa 0%", "Base exenta",
        "IEPS", "IVA retenido", "ISR retenido", "Total MXN", "Estatus", "Estado en el ADD", "Excluido"];

    ///  <returns>La fila del CFDI, con sus impuestos sumados por tipo y tasa.</returns>
    public static DetalleCfdiFila Crear(CfdiDescargado cfdi, string? excluido = null, DateTime? fecha = null)
    {
        // If the company is not loaded, the Empresa column is an empty string rather than an
        // exception.
        var rfcPropio = cfdi.Empresa?.Rfc ?? "";
        var lado = SentidoCfdi.Sentido(cfdi);

        // Every bucket starts at zero, so a CFDI with no tax lines yields all-zero tax columns.
        decimal iva16 = 0, iva8 = 0, ivaOtras = 0, base16 = 0, base8 = 0, base0 = 0, baseExenta = 0, ieps = 0, ivaRet = 0, isrRet = 0;
        foreach (var i in cfdi.Impuestos)
            switch (i.Tipo)
            {
                case TipoImpuesto.Traslado:
                    switch (i.Impuesto)
                    {
                        // SAT tax codes: 002 is IVA, 003 IEPS and 001 ISR; other codes are
                        // ignored.
                        case "002":
                            switch (ClasificacionIva.Clasificar(i))
                            {
                                // A null base counts as zero, so only the tax amount is added for
                                // that line.
                                case TasaIva.Iva16: iva16 += i.ImporteMxn; base16 += i.BaseMxn ?? 0; break;
                                case TasaIva.Iva8: iva8 += i.ImporteMxn; base8 += i.BaseMxn ?? 0; break;
                                // Other IVA rates keep only the amount; their base is not shown in
                                // any column.
                                case TasaIva.OtraTasa: ivaOtras += i.ImporteMxn; break;
                                // Zero-rate and exempt lines carry no tax amount, so only their
                                // base is added.
                                case TasaIva.Tasa0: base0 += i.BaseMxn ?? 0; break;
                                case TasaIva.Exento: baseExenta += i.BaseMxn ?? 0; break;
                            }
                            break;
                        // IEPS transfers are summed whatever their rate.
                        case "003": ieps += i.ImporteMxn; break;
                    }
                    break;
                case TipoImpuesto.Retencion:
                    switch (i.Impuesto)
                    {
                        // Withholdings use the same codes as transfers but go to separate columns.
                        case "002": ivaRet += i.ImporteMxn; break;
                        case "001": isrRet += i.ImporteMxn; break;
                    }
                    break;
            }

        var convertible = ImportesMxn.EsConvertible(cfdi);
        // El subtotal de un CFDI de pago siempre se muestra en cero.
        var subtotalMxn = cfdi.TipoComprobante == "P" ? (decimal?)0 : ImportesMxn.SubtotalMxn(cfdi);
        // For a payment CFDI the total is the paid amount in MXN instead of the document total.
        var totalMxn = cfdi.TipoComprobante == "P" ? cfdi.PagoMontoMxn : ImportesMxn.TotalMxn(cfdi);
        // The suffix appears only for non-payment CFDI whose amounts cannot be converted to MXN.
        var estado = TablasPdfReportes.EtiquetaEstado(cfdi.Estado) + (cfdi.TipoComprobante != "P" && !convertible ? " (sin tipo de cambio)" : "");

        // A caller-supplied date overrides the CFDI's own date.
        return new DetalleCfdiFila(
            rfcPropio, cfdi.Uuid, fecha ?? cfdi.Fecha, cfdi.TipoComprobante, lado, cfdi.RfcEmisor, cfdi.NombreEmisor ?? "", cfdi.RfcReceptor, cfdi.NombreReceptor ?? "",
            CatalogoSat.DescribirFormaPago(cfdi.FormaPago), CatalogoSat.DescribirUsoCfdi(cfdi.UsoCfdi), cfdi.MetodoPago ?? "", cfdi.Moneda ?? "", cfdi.TipoCambio,
            subtotalMxn,
            iva16, iva8, ivaOtras, base16, base8, base0, baseExenta, ieps, ivaRet, isrRet,
            totalMxn,
            cfdi.EsCancelado ? "Cancelado" : "Vigente", estado, excluido ?? "");
    }
}

/// <summary>Asigna a cada CFDI una empresa ligera (Id, RFC y razón social) leída sin seguimiento.</summary>
public static class EmpresasLigeras
{
    public static async Task<IReadOnlyList<CfdiDescargado>> AsignarAsync(AppDbContext db, IReadOnlyList<CfdiDescargado> cfdis, CancellationToken ct)
    {
        // An empty list returns at once without querying the database.
        if (cfdis.Count == 0) return cfdis;
        // Distinct ids mean each company is read once even when many CFDI share it.
        var ids = cfdis.Select(c => c.EmpresaId).Distinct().ToList();
        var empresas = await db.Empresas.AsNoTracking().Where(e => ids.Contains(e.Id))
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial })
            .ToDictionaryAsync(e => e.Id, ct);
        // The CFDI objects are modified in place; an EmpresaId with no matching row makes the
        // dictionary lookup throw.
        foreach (var c in cfdis) c.Empresa = empresas[c.EmpresaId];
        return cfdis;
    }
}
