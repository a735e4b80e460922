using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Genera la descarga individual de un CFDI: el XML original o el PDF renderizado a partir de él.
/// </summary>
public sealed class DescargaIndividualCfdi(AppDbContext db, IAlmacenArchivos almacen)
{
    /// <summary>
    /// El XML original del CFDI (con el nombre de archivo configurado); null si no existe
    /// o no se tiene almacenado.
    /// </summary>
    public async Task<ArchivoDescarga?> ObtenerXmlAsync(int cfdiId, CancellationToken ct)
    {
        var leido = await LeerXmlAsync(cfdiId, ct);
        return leido is null ? null : new ArchivoDescarga(leido.Value.Nombre + ".xml", "application/xml", leido.Value.Xml);
    }

    /// <summary>
    /// El PDF renderizado del CFDI (con el nombre de archivo configurado); null si no existe
    /// o no se tiene el XML almacenado.
    /// </summary>
    public async Task<ArchivoDescarga?> ObtenerPdfAsync(int cfdiId, CancellationToken ct)
    {
        var leido = await LeerXmlAsync(cfdiId, ct);
        if (leido is null)
            return null;

        // The PDF is rendered from the stored XML on each call.
        var pdf = GeneradorPdfCfdi.Generar(CfdiCompletoParser.Parse(leido.Value.Xml));
        return new ArchivoDescarga(leido.Value.Nombre + ".pdf", "application/pdf", pdf);
    }

    /// <summary>
    /// El contenido del XML original del CFDI (utilizado tanto por la descarga directa como por
    /// el renderizado de su PDF), junto con su nombre de archivo. Null si el CFDI no existe,
    /// aún no tiene XML disponible o el archivo ya no se encuentra.
    /// </summary>
    private async Task<(string Nombre, byte[] Xml)?> LeerXmlAsync(int cfdiId, CancellationToken ct)
    {
        // Only CFDIs whose XML has been downloaded match: the Conocido and ErrorDescarga states
        // and a null path are excluded, so all three cases end up as null. Only the columns used
        // for the name are read.
        var cfdi = await db.Cfdis.AsNoTracking()
            .Where(c => c.Id == cfdiId && c.Estado != EstadoCfdi.Conocido
                        && c.Estado != EstadoCfdi.ErrorDescarga && c.RutaArchivo != null)
            .Select(c => new
            {
                c.Uuid,
                c.RutaArchivo,
                c.RfcEmisor,
                c.RfcReceptor,
                c.Serie,
                c.Folio,
                c.TipoComprobante,
                c.EsCancelado
            })
            .FirstOrDefaultAsync(ct);
        if (cfdi is null)
            return null;
        byte[] xml;
        try
        {
            // The null-forgiving operator rests on the RutaArchivo != null filter in the query
            // above.
            xml = await almacen.LeerAsync(cfdi.RutaArchivo!, ct);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory counts as an unavailable CFDI; any other read error
            // propagates to the caller.
            return null;
        }
        // The name pattern is read only after the file was read successfully, so a missing file
        // costs no extra query.
        var estructura = await ObtenerEstructuraNombreAsync(ct);
        var nombre = FormadorNombreArchivo.Formar(
            new DatosNombreArchivo(cfdi.Uuid, cfdi.RfcEmisor, cfdi.RfcReceptor, cfdi.Serie, cfdi.Folio,
                cfdi.TipoComprobante, cfdi.EsCancelado),
            estructura);
        return (nombre, xml);
    }

    private async Task<IReadOnlyList<CampoNombreArchivo>> ObtenerEstructuraNombreAsync(CancellationToken ct)
    {
        // The pattern comes from the configuration row with Id 1.
        var estructura = await db.ConfiguracionesJob.AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.EstructuraNombreArchivo)
            .FirstOrDefaultAsync(ct);
        return FormadorNombreArchivo.ParsearEstructura(estructura);
    }
}
