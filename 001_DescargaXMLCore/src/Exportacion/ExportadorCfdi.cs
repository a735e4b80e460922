using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Text;

namespace DescargaXML.Core.Exportacion;

public sealed record FiltroExportacion(
    IReadOnlyList<int> EmpresaIds,
    DateTime FechaInicio,
    DateTime FechaFin,
    ContenidoExportacion Contenido)
{
    public SeleccionLista Tipos { get; init; } = SeleccionLista.Todas;
    public SentidoFiltro Sentido { get; init; }
}

/// <summary>
/// Exporta los XML de una consulta, filtrada y renombrada, empaquetados en un .zip.
/// 
/// Como una consulta puede reunir miles de archivos, la exportación se hace por
/// paquetes de 500: el usuario pide el paquete 1, lo descarga, vuelve y pide el
/// siguiente. Así nunca se arma un zip gigante en memoria. Los paquetes salen
/// ordenados por fecha y UUID, así que el orden no se mueve entre uno y otro
/// mientras no entre ningún XML nuevo.
/// 
/// Antes de mirar la fecha se parte de un corte (el Id más alto al abrir la
/// pantalla): solo entran los XML que ya estaban entonces. Si DescargaXML está
/// corriendo mientras se recorren los paquetes, los archivos nuevos quedan fuera
/// y no se mezclan a medio filtrado.
/// </summary>
public sealed class ExportadorCfdi
{
    public const int TamanoPaquete = 500;

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;

    public ExportadorCfdi(AppDbContext db, IAlmacenArchivos almacen)
    {
        _db = db;
        _almacen = almacen;
    }

    /// <summary>
    /// Rounds up, e.g. 1001 records give 3 packages and 0 records give 0.
    /// </summary>
    public static int NumeroDePaquetes(int totalCfdi) =>
        (totalCfdi + TamanoPaquete - 1) / TamanoPaquete;

    public async Task<int> ObtenerCorteAsync(CancellationToken ct) =>
        await _db.Cfdis.MaxAsync(c => (int?)c.Id, ct) ?? 0;

    public Task<int> ContarAsync(FiltroExportacion filtro, int corte, CancellationToken ct) =>
        Consulta(filtro, corte).CountAsync(ct);

    private IQueryable<CfdiDescargado> Consulta(FiltroExportacion filtro, int corte)
    {
        DateTime desde = filtro.FechaInicio.Date;
        DateTime hasta = filtro.FechaFin.Date;
        // Pulls the last possible date back one day, so adding a day to hasta still fits in
        // DateTime.
        if (hasta == DateTime.MaxValue.Date)
            hasta = hasta.AddDays(-1);

        return _db.Cfdis.AsNoTracking()
            .Where(c => c.Id <= corte)
            .PorPeriodoFlujo(desde, hasta)
            .PorEmpresas(filtro.EmpresaIds)
            .PorTiposComprobante(filtro.Tipos)
            .PorSentido(filtro.Sentido)
            .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
            .Where(c => c.RutaArchivo != null);
    }

    /// <summary>
    /// Escribe el paquete <paramref name="numero"/> (1-based) en el flujo indicado.
    /// Devuelve cuántos archivos traía, por si conviene aclararlo en pantalla.
    /// </summary>
    public async Task<int> EscribirPaqueteAsync(
        FiltroExportacion filtro, int corte, int numero, Stream destino, CancellationToken ct)
    {
        if (numero < 1)
            throw new ArgumentOutOfRangeException(nameof(numero));

        // Packages of types "P" and "N" sort by FechaPago when they have one, all others by Fecha.
        // Package 3 skips 1000 rows and takes rows 1001 to 1500.
        var paquete = await Consulta(filtro, corte)
            .OrderBy(c => (c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null
                ? c.FechaPago.Value : c.Fecha)
            .ThenBy(c => c.Uuid)
            .ThenBy(c => c.Id) // A igualdad de fecha y UUID, el Id deja el orden fijo.
            .Skip((numero - 1) * TamanoPaquete)
            .Take(TamanoPaquete)
            .Select(c => new
            {
                c.Uuid, c.RutaArchivo,
                c.EmpresaId, c.RfcEmisor, c.RfcReceptor, c.Serie, c.Folio, c.TipoComprobante,
                c.EsCancelado
            })
            .ToListAsync(ct);

        // A number past the last package finds no rows and is rejected before any zip is written.
        if (paquete.Count == 0)
            throw new ArgumentOutOfRangeException(nameof(numero), $"El paquete {numero} no existe.");

        var estructura = await ObtenerEstructuraNombreAsync(ct);

        var faltantes = new List<string>();
        // Ignores case so that two entries differing only in letter case do not overwrite each
        // other when extracted on a case-insensitive file system.
        var ocupados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // leaveOpen keeps the caller's stream usable. The zip's central directory is only written
        // when this block closes, so it must close before returning.
        using (var zip = new ZipArchive(destino, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var cfdi in paquete)
            {
                ct.ThrowIfCancellationRequested();

                byte[] xml;
                try
                {
                    xml = await _almacen.LeerAsync(cfdi.RutaArchivo!, ct);
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    faltantes.Add($"{cfdi.Uuid}: no se encontró el XML en el almacén ({cfdi.RutaArchivo}).");
                    // A missing XML gets neither an XML nor a PDF entry, only a line in the note.
                    continue;
                }

                var nombre = FormadorNombreArchivo.Formar(
                    new DatosNombreArchivo(
                        cfdi.Uuid, cfdi.RfcEmisor, cfdi.RfcReceptor, cfdi.Serie,
                        cfdi.Folio, cfdi.TipoComprobante, cfdi.EsCancelado),
                    estructura);

                // Every content choice other than Pdf includes the XML.
                if (filtro.Contenido != ContenidoExportacion.Pdf)
                {
                    var entrada = nombre + ".xml";
                    if (ocupados.Contains(entrada))
                        entrada = $"{nombre}-e{cfdi.EmpresaId}.xml";

                    await AgregarAsync(zip, entrada, xml, ct);
                    ocupados.Add(entrada);
                }

                if (filtro.Contenido != ContenidoExportacion.Xml)
                {
                    // Un XML malo no aborta el zip: queda anotado y se sigue.
                    try
                    {
                        var pdf = GeneradorPdfCfdi.Generar(CfdiCompletoParser.Parse(xml));
                        var entrada = nombre + ".pdf";
                        if (ocupados.Contains(entrada))
                            entrada = $"{nombre}-e{cfdi.EmpresaId}.pdf";

                        await AgregarAsync(zip, entrada, pdf, ct);
                        ocupados.Add(entrada);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        faltantes.Add($"{cfdi.Uuid}: no se pudo generar el PDF ({ex.Message}).");
                    }
                }
            }

            // The note is added only when something was left out.
            if (faltantes.Count > 0)
            {
                var txt = string.Join(Environment.NewLine, faltantes);
                await AgregarAsync(zip, "FALTANTES.txt", Encoding.UTF8.GetBytes(txt), ct);
            }
        }

        return paquete.Count;
    }

    private async Task<IReadOnlyList<CampoNombreArchivo>> ObtenerEstructuraNombreAsync(
        CancellationToken ct)
    {
        var config = await _db.ConfiguracionesJob
            .AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.EstructuraNombreArchivo)
            .FirstOrDefaultAsync(ct);

        return FormadorNombreArchivo.ParsearEstructura(config);
    }

    private static async Task AgregarAsync(
        ZipArchive zip, string nombre, byte[] contenido, CancellationToken ct)
    {
        var entrada = zip.CreateEntry(nombre, CompressionLevel.Fastest);
        // Disposing the entry stream finishes the entry, because ZipArchive allows only one open
        // entry at a time.
        await using var flujo = entrada.Open();
        await flujo.WriteAsync(contenido, ct);
    }
}
