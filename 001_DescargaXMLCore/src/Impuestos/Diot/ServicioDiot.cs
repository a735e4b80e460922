/*
 * Builds the monthly DIOT result for one company from a VAT determination. ArmarAsync gathers, for
 * the received CFDIs in that determination, each issuer's tax regime and which CFDIs carry a type
 * 1 "001" tax entry. It then loads the third-party data and, only when an import allocation
 * service was supplied, the accounting read and the allocation records. Everything goes to
 * ArmadorDiot.Armar in one EntradaDiot.
 */
using Microsoft.EntityFrameworkCore;

using DescargaXML.Core.Datos;
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Impuestos.Diot;

public sealed class ServicioDiot
{
    private readonly AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;
    private readonly ServicioTercerosDiot _terceros;
    private readonly ServicioRepartoImportacion _reparto;
    /// <summary>
    /// The allocation service is optional; without it, the entry gets null allocation and null
    /// accounting data.
    /// </summary>
    public ServicioDiot(AppDbContext db, ServicioDeterminacionIva determinacion, ServicioTercerosDiot terceros,
        ServicioRepartoImportacion reparto = null)
    { _db = db; _determinacion = determinacion; _terceros = terceros; _reparto = reparto; }

    /// <summary>
    /// Returns the built result together with the determination it came from.
    /// </summary>
    public async Task<DiotMes> ObtenerAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var det = await _determinacion.ObtenerAsync(empresaId, anio, mes, ct);
        var resultado = await ArmarAsync(empresaId, det, ct);
        return new DiotMes(resultado, det);
    }

    public async Task<ResultadoDiot> ArmarAsync(int empresaId, DeterminacionMes det, CancellationToken ct)
    {

        // Régimen fiscal del emisor por CFDI recibido.
        var recIds = det.Resultado.Renglones.Where(x => x.Renglon.Lado == LadoIva.Recibido)
            .Select(x => x.Renglon.CfdiId).Distinct().ToList();
        // Filtering by empresaId keeps only this company's CFDIs; a received id with no matching
        // row simply has no regime entry.
        var xmlEmisorPorCfdi = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && recIds.Contains(c.Id))
            .Select(c => new { c.Id, c.RegimenFiscalEmisor }).ToDictionaryAsync(c => c.Id, c => c.RegimenFiscalEmisor, ct);

        // CFDI recibidos con impuesto 001 de tipo 1 en el XML.
        var fId = await _db.CfdiImpuestos.AsNoTracking()
            .Where(i => recIds.Contains(i.CfdiDescargadoId) && (int)i.Tipo == 1 && i.Impuesto == "001")
            .Select(i => i.CfdiDescargadoId).Distinct().ToListAsync(ct);
        var marcaFideicomisoXml = fId.ToHashSet();

        IReadOnlyDictionary<string, DatosTerceroDiot> terceros = await _terceros.CargarAsync(empresaId, ct);
        DatosTerceroDiot importacion = await _terceros.CargarProveedorImportacionAsync(empresaId, ct);

        IReadOnlyList<RepartoDiot> reparto = null;
        ContabilidadDiot contabilidad = null;
        if (_reparto != null)
        {
            ContabilidadLeida cont = await _reparto.LeerContabilidadAsync(empresaId, ct);
            List<Dominio.RepartoImportacionDiot> registros =
                await _reparto.CargarAsync(empresaId, det.Resultado.Anio, det.Resultado.Mes, ct);
            // Year and month come from the determination rather than from caller arguments, and
            // its closed flag is passed on to the allocation.
            reparto = ResolutorContableDiot.Reparto(registros, cont.Proveedores, det.Cerrado);
            contabilidad = new ContabilidadDiot(cont.Estado, ResolutorContableDiot.CodigosPorRfc(cont.Proveedores), cont.Error);
        }

        EntradaDiot entrada = new EntradaDiot(det.Resultado, det.Cerrado, xmlEmisorPorCfdi, marcaFideicomisoXml.ToHashSet(),
            terceros, importacion, reparto, contabilidad);
        return ArmadorDiot.Armar(entrada);
    }
}
