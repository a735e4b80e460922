/*
 * Loads invoice data for the IEPS history report in batches without change tracking. CargarAsync
 * pulls flat concept rows for a set of CFDI ids, indexes them by concept id and by CFDI, and then
 * attaches only transferred IEPS taxes (code "003") that a second query returns.
 * CargarCfdisParaOrdenAsync projects a CFDI set to partial entities, then fills Empresa and
 * Impuestos, each from one extra query. The passed-in queryables are embedded as subqueries in
 * later queries, so the database evaluates them more than once.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Carga los conceptos (y sus impuestos IEPS) de un conjunto de facturas
/// (CFDI descargados) en dos consultas acotadas por IN, para el historial
/// IEPS.
/// </summary>
public static class ProyeccionIepsHistorial
{
    /// <summary>
    /// The result is keyed by CFDI id, and a CFDI with no concepts gets no key, so callers must
    /// handle a missing entry.
    /// </summary>
    public static async Task<Dictionary<int, List<ConceptoIepsHistorial>>> CargarAsync(
        AppDbContext db, IQueryable<int> cfdiIds, CancellationToken ct)
    {
        // Conceptos: Select explícito a un modelo plano.
        var conceptos = await db.CfdiConceptos
            .AsNoTracking()
            .Where(k => cfdiIds.Contains(k.CfdiDescargadoId))
            .Select(k => new ConceptoIepsHistorial
            {
                Id = k.Id,
                CfdiDescargadoId = k.CfdiDescargadoId,
                ClaveProdServ = k.ClaveProdServ,
                ClaveUnidad = k.ClaveUnidad,
                Cantidad = k.Cantidad,
                Importe = k.Importe,
                Descuento = k.Descuento,
                IepsTrasladado = k.IepsTrasladado,
            })
            .ToListAsync(ct);

        // porId gives constant-time lookup for the tax pass, and porCfdi groups concepts in the
        // order the query returned them.
        var porId = new Dictionary<int, ConceptoIepsHistorial>(conceptos.Count);
        var porCfdi = new Dictionary<int, List<ConceptoIepsHistorial>>();
        foreach (var c in conceptos)
        {
            porId[c.Id] = c;
            // For example, concepts 10 and 11 on CFDI 5 yield porCfdi[5] = [10, 11]. The first
            // concept creates the list and the second reuses it.
            if (!porCfdi.TryGetValue(c.CfdiDescargadoId, out var lista))
                porCfdi[c.CfdiDescargadoId] = lista = new List<ConceptoIepsHistorial>();
            lista.Add(c);
        }

        // Impuestos de concepto: SOLO traslados IEPS (Impuesto == "003"). Las
        // retenciones y los otros traslados se descartan antes de materializar.
        var traslados = await (
            from i in db.CfdiConceptoImpuestos.AsNoTracking()
            where i.Tipo == "Traslado" && i.Impuesto == "003"
                && cfdiIds.Contains(i.CfdiConcepto.CfdiDescargadoId)
            select new
            {
                // Only these columns are fetched, into an anonymous row that is turned into an
                // ImpuestoIepsHistorial below.
                CfdiConceptoId = i.CfdiConceptoId,
                Tipo = i.Tipo,
                Impuesto = i.Impuesto,
                TipoFactor = i.TipoFactor,
                TasaOCuota = i.TasaOCuota,
                Importe = i.Importe,
            })
            .ToListAsync(ct);

        foreach (var i in traslados)
        {
            // A tax row whose concept is absent from porId is dropped instead of raising a lookup
            // error.
            if (!porId.TryGetValue(i.CfdiConceptoId, out var c)) continue;
            // Because of the query filter, each concept's Impuestos ends up holding only IEPS
            // transfers.
            c.Impuestos.Add(new ImpuestoIepsHistorial(
                i.Tipo, i.Impuesto, i.TipoFactor, i.TasaOCuota, i.Importe));
        }

        // The same concept objects sit in both dictionaries, so the taxes added through porId show
        // up in these lists.
        return porCfdi;
    }

    /// <summary>
    /// Carga los CFDI del conjunto y les asigna Empresa e Impuestos (solo
    /// IEPS, Impuesto 003) en lote: dos consultas IN en vez de una por cada
    /// factura.
    /// </summary>
    public static async Task<List<CfdiDescargado>> CargarCfdisParaOrdenAsync(
        AppDbContext db, IQueryable<CfdiDescargado> conjunto, CancellationToken ct)
    {
        // Select explícito: se proyecta a la entidad solo con los campos que se
        // leen después.
        var cfdis = await conjunto
            .AsNoTracking()
            .Select(c => new CfdiDescargado
            {
                Id = c.Id,
                EmpresaId = c.EmpresaId,
                Uuid = c.Uuid,
                RfcEmisor = c.RfcEmisor,
                RfcReceptor = c.RfcReceptor,
                Fecha = c.Fecha,
                Total = c.Total,
                TipoComprobante = c.TipoComprobante,
                Subtotal = c.Subtotal,
                ImpuestosTrasladados = c.ImpuestosTrasladados,
                ImpuestosRetenidos = c.ImpuestosRetenidos,
                Moneda = c.Moneda,
                TipoCambio = c.TipoCambio,
                FechaPago = c.FechaPago,
                PagoMoneda = c.PagoMoneda,
                PagoTipoCambio = c.PagoTipoCambio,
                PagoSubtotal = c.PagoSubtotal,
                PagoTrasladados = c.PagoTrasladados,
                PagoRetenidos = c.PagoRetenidos,
                PagoMonto = c.PagoMonto,
                PagoSubtotalMxn = c.PagoSubtotalMxn,
                PagoTrasladadosMxn = c.PagoTrasladadosMxn,
                PagoRetenidosMxn = c.PagoRetenidosMxn,
                PagoMontoMxn = c.PagoMontoMxn,
                EsCombustible = c.EsCombustible,
                LecturaFiscalV18 = c.LecturaFiscalV18,
                RegimenFiscalEmisor = c.RegimenFiscalEmisor,
                ConceptosConCuentaPredial = c.ConceptosConCuentaPredial,
                Estado = c.Estado,
                EsCancelado = c.EsCancelado,
            })
            .ToListAsync(ct);

        // Distinct keeps one entry per company in the IN list.
        var empresaIds = cfdis.Select(c => c.EmpresaId).Distinct().ToList();
        var empresas = await db.Empresas
            .AsNoTracking()
            .Where(e => empresaIds.Contains(e.Id))
            .Select(e => new { Id = e.Id, Rfc = e.Rfc })
            .ToListAsync(ct);
        // These Empresa objects carry only Id and Rfc, and every other property keeps its default.
        var porEmpresa = empresas.ToDictionary(e => e.Id, e => new Empresa { Id = e.Id, Rfc = e.Rfc });
        foreach (var c in cfdis)
        {
            // Empresa stays null when no company row matches EmpresaId.
            c.Empresa = porEmpresa.GetValueOrDefault(c.EmpresaId);
        }

        // This filter checks only Impuesto, so rows of any Tipo and Origen with code "003" are
        // kept. conjunto runs again here as an EXISTS subquery.
        var todosImpuestos = await db.CfdiImpuestos
            .AsNoTracking()
            .Where(i => i.Impuesto == "003"
                && conjunto.Any(c => c.Id == i.CfdiDescargadoId))
            .Select(i => new CfdiImpuesto
            {
                CfdiDescargadoId = i.CfdiDescargadoId,
                Origen = i.Origen,
                Tipo = i.Tipo,
                Impuesto = i.Impuesto,
                TipoFactor = i.TipoFactor,
                TasaOCuota = i.TasaOCuota,
                ImporteMxn = i.ImporteMxn,
                Importe = i.Importe,
            })
            .ToListAsync(ct);
        // A lookup yields an empty sequence for a missing key, so a CFDI without IEPS rows gets an
        // empty list rather than null.
        var porCfdi = todosImpuestos.ToLookup(i => i.CfdiDescargadoId);
        foreach (var c in cfdis)
        {
            // ToList gives each CFDI its own list instance.
            c.Impuestos = porCfdi[c.Id].ToList();
        }

        // The returned entities are detached partial copies, and any field not projected above
        // keeps its default value.
        return cfdis;
    }

}
