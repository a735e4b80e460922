/*
 * Builds the IEPS and IVA review report for the chosen companies, split into issued and received
 * CFDIs. GenerarAsync loads the matching CFDIs, then loads their IEPS concepts in batches keyed by
 * CFDI id. Each CFDI gets a side and is filtered by counterparty. Armar then turns it into a row,
 * passing its concepts to CalculadoraRevisionIeps and converting its totals to MXN. Seccion
 * computes each side's totals and applies the display filters.
 */
namespace DescargaXML.Core.Reportes.Ieps;

using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Threading;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Impuestos.Ieps;
using Microsoft.EntityFrameworkCore;

public sealed partial class ReporteRevisionIeps(AppDbContext db)
{
    /// <summary>
    /// Maximum CFDI ids per concept query, so 1,200 ids become queries of 500, 500 and 200.
    /// </summary>
    private const int Lote = 500;
    private const string CodigoIeps = "003";
    private readonly AppDbContext _db = db;

    public async Task<ResultadoRevisionIeps> GenerarAsync(ParametrosRevisionIeps p, CancellationToken ct)
    {
        var cfdis = await CargarCfdisAsync(p, ct);
        var conceptos = await CargarConceptosAsync(cfdis.Select(c => c.Id).ToList(), ct);

        var emitidas = new List<RenglonRevisionIeps>();
        var recibidas = new List<RenglonRevisionIeps>();

        foreach (var c in cfdis)
        {
            // A CFDI counts as issued when its issuer RFC equals the company RFC, ignoring
            // surrounding spaces and case. With no company loaded, the comparison is against null
            // and the CFDI is treated as received.
            var emitida = string.Equals(c.RfcEmisor.Trim(), c.Empresa?.Rfc?.Trim(), StringComparison.OrdinalIgnoreCase);
            var contraparte = emitida ? c.RfcReceptor : c.RfcEmisor;
            // The counterparty filter runs before the row is built, so excluded CFDIs are left out
            // of the totals too.
            if (!p.Contrapartes.Coincide(contraparte)) continue;

            // CFDIs with no IEPS concept are absent from the dictionary, and the empty list makes
            // Armar mark them as without detail.
            var desglose = conceptos.TryGetValue(c.Id, out var lista) ? lista : [];
            var fila = Armar(c, emitida, desglose);
            (emitida ? emitidas : recibidas).Add(fila);
        }

        return new ResultadoRevisionIeps(Seccion(emitidas, p), Seccion(recibidas, p));
    }

    /// <summary>
    /// Ingresos y egresos vigentes con XML de las empresas, con su empresa. Con UUID se busca ese
    /// CFDI sin importar las fechas (el enlace del pendiente no las lleva); sin él, los del rango
    /// de días Desde..Hasta.
    /// </summary>
    private async Task<List<CfdiDescargado>> CargarCfdisAsync(ParametrosRevisionIeps p, CancellationToken ct)
    {
        var consulta = _db.Cfdis.AsNoTracking().Include(c => c.Empresa)
            .Where(c => (c.TipoComprobante == "I" || c.TipoComprobante == "E")
                        && !c.EsCancelado
                        && c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
            .PorEmpresas(p.EmpresaIds);
        if (p.Uuid is { } uuid)
        {
            // The stored UUID is compared exactly, so the input is trimmed and upper-cased first,
            // and no date filter applies in this branch.
            var buscado = uuid.Trim().ToUpperInvariant();
            consulta = consulta.Where(c => c.Uuid == buscado);
        }
        else
        {
            var desde = p.Desde.Date;
            // Hasta is moved to the following midnight and used as an exclusive bound, so CFDIs
            // from any time on the last day are included.
            var limite = p.Hasta.Date.AddDays(1);
            consulta = consulta.Where(c => c.Fecha >= desde && c.Fecha < limite);
        }
        return await consulta.ToListAsync(ct);
    }

    /// <summary>Conceptos con IEPS, traídos en lotes para no armar una sola consulta enorme.</summary>
    private async Task<Dictionary<int, List<CfdiConcepto>>> CargarConceptosAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        var porCfdi = new Dictionary<int, List<CfdiConcepto>>();
        for (var i = 0; i < ids.Count; i += Lote)
        {
            var bloque = ids.Skip(i).Take(Lote).ToList();
            var filas = await _db.CfdiConceptos.AsNoTracking()
                .Include(c => c.Impuestos)
                .Where(c => bloque.Contains(c.CfdiDescargadoId)
                            && c.Impuestos.Any(x => x.Tipo == "Traslado" && x.Impuesto == CodigoIeps))
                .OrderBy(c => c.NumConcepto)
                .ToListAsync(ct);

            foreach (var f in filas)
            {
                if (!porCfdi.TryGetValue(f.CfdiDescargadoId, out var lista))
                    porCfdi[f.CfdiDescargadoId] = lista = [];
                lista.Add(f);
            }
        }
        return porCfdi;
    }

    private static RenglonRevisionIeps Armar(CfdiDescargado c, bool emitida, IReadOnlyList<CfdiConcepto> conceptos)
    {
        // Detail is missing when the CFDI lacks the LecturaFiscalV18 reading or has no IEPS
        // concepts.
        var sinDetalle = !c.LecturaFiscalV18 || conceptos.Count == 0;

        var entrada = conceptos.Select(ToEntrada).ToList();
        var revision = CalculadoraRevisionIeps.Revisar(entrada, sinDetalle, c.Moneda, c.TipoCambio);

        decimal? iepsCfdi = null, ivaCfdi = null;
        // Without detail, the IEPS and IVA amounts stay null rather than zero. A concept with no
        // IVA adds 0 to the IVA sum.
        if (!sinDetalle)
        {
            iepsCfdi = ConversionMoneda.AMxn(revision.Conceptos.Sum(x => x.IepsCfdi), c.Moneda, c.TipoCambio);
            ivaCfdi = ConversionMoneda.AMxn(revision.Conceptos.Sum(x => x.IvaCfdi ?? 0m), c.Moneda, c.TipoCambio);
        }

        return new RenglonRevisionIeps(
            EmpresaId: c.EmpresaId,
            CfdiId: c.Id,
            Uuid: c.Uuid,
            Fecha: c.Fecha,
            Serie: c.Serie,
            Folio: c.Folio,
            RfcContraparte: emitida ? c.RfcReceptor : c.RfcEmisor,
            NombreContraparte: (emitida ? c.NombreReceptor : c.NombreEmisor) ?? "",
            Lado: emitida ? "Emitida" : "Recibida",
            Moneda: c.Moneda ?? "MXN",
            TipoCambio: c.TipoCambio,
            SubtotalMxn: ImportesMxn.SubtotalMxn(c),
            IepsMxn: iepsCfdi,
            IvaMxn: ivaCfdi,
            DiferenciaIvaMxn: revision.DiferenciaIvaMxn,
            TipoIeps: TipoIeps(conceptos),
            Estado: revision.Estado,
            Conceptos: revision.Conceptos);
    }

    private static ConceptoRevision ToEntrada(CfdiConcepto c) => new(
        c.NumConcepto, c.ClaveProdServ, c.Descripcion, c.Importe, c.Descuento,
        [.. c.Impuestos.Select(i => new ImpuestoConceptoRevision(i.Tipo, i.Impuesto, i.TipoFactor, i.TasaOCuota, i.Base, i.Importe))]);

    /// <summary>Conceptos que traen IEPS, ya desglosado por cuota (1)/(2) y por tasa.</summary>
    private static string TipoIeps(IEnumerable<CfdiConcepto> conceptos)
    {
        // Pairs each non-exempt IEPS transfer with its concept, because classification also needs
        // the concept's product key.
        var traslados = conceptos.SelectMany(c => c.Impuestos
            .Where(i => i.Tipo == "Traslado" && i.Impuesto == CodigoIeps && !EsExento(i.TipoFactor))
            .Select(i => (c, i))).ToList();

        // Tasa 0%: es IEPS real, se incluye. Un exento se queda afuera (y si solo hay
        // exentos, el desglose queda vacío a propósito).
        bool hayConImporte = traslados.Any(x =>
            x.i.Importe is > 0);

        // Repeated labels are removed before joining with a middle dot. The 0% label is dropped
        // whenever any IEPS transfer has a positive amount, so an amount of 12.50 next to a 0%
        // concept leaves only the first one's label.
        return string.Join(" · ", traslados
            .Select(x => CatalogoIeps.ClasificarDesglosado(x.i.TipoFactor, x.i.TasaOCuota, x.c.ClaveProdServ))
            .Where(n => !(n == "IEPS tasa 0%" && hayConImporte))
            .Distinct());
    }

    private static bool EsExento(string? tipoFactor) => string.Equals(tipoFactor?.Trim(), "Exento", StringComparison.OrdinalIgnoreCase);

    private static SeccionRevisionIeps Seccion(IReadOnlyCollection<RenglonRevisionIeps> universo, ParametrosRevisionIeps p)
    {
        // Totals cover every row of the side before filtering, so they still count rows hidden by
        // SoloErrores or Estados.
        var totales = TotalesRevisionIeps.De(universo);

        IEnumerable<RenglonRevisionIeps> filtradas = universo;
        // When a UUID was requested, no state filter applies, so that CFDI appears even if it is
        // correct.
        if (p.Uuid is null)
        {
            if (p.SoloErrores)
                filtradas = filtradas.Where(r => r.Estado != EstadoRevisionIeps.Correcto);
            if (p.Estados is { Count: > 0 })
                filtradas = filtradas.Where(r => p.Estados.Contains(r.Estado));
        }

        // Newest first; CfdiId breaks ties between rows with the same date.
        var mostradas = filtradas
            .OrderByDescending(r => r.Fecha)
            .ThenByDescending(r => r.CfdiId)
            .ToList();

        return new SeccionRevisionIeps(mostradas, totales);
    }
}
