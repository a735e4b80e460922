using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Reproceso fiscal, por lotes, de los CFDI cuyo XML ya esta guardado.
/// </summary>
public sealed class ReprocesoFiscalV18Job
{
    private const int TamanoLote = 200;

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;
    /// <summary>
    /// Optional and may be null.
    /// </summary>
    private readonly IAvisoPendientes? _avisoPendientes;

    public ReprocesoFiscalV18Job(AppDbContext db, IAlmacenArchivos almacen, IAvisoPendientes? avisoPendientes = null)
    {
        _avisoPendientes = avisoPendientes;
        _db = db;
        _almacen = almacen;
    }

    /// <summary>
    /// Relee, de <see cref="TamanoLote"/> en <see cref="TamanoLote"/>, el XML guardado de cada CFDI
    /// que aún no tiene la lectura fiscal V18 y le vuelve a aplicar sus datos fiscales. Un XML que
    /// no se puede leer se salta y queda en la bitácora. Al final se reevalúan los pendientes de
    /// IEPS de las empresas tocadas, que esperaban esta lectura de los conceptos.
    /// </summary>
    [DisableConcurrentExecution(600)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var ultimoId = 0;
        var empresas = new HashSet<int>();
        var fallas = new List<string>();
        var releidos = 0;
        while (true)
        {
            // Keyset paging by Id: a CFDI whose XML cannot be read keeps V18 false and is not read
            // again in this run.
            var lote = await _db.Cfdis.AsSplitQuery()
                .Include(c => c.Impuestos)
                .Include(c => c.Relaciones).ThenInclude(r => r.ImpuestosDR)
                .Include(c => c.ConceptosPedimento)
                .Include(c => c.Conceptos)
                .Where(c => c.Id > ultimoId && c.RutaArchivo != null && !c.LecturaFiscalV18
                            && c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
                .OrderBy(c => c.Id)
                .Take(TamanoLote)
                .ToListAsync(ct);
            if (lote.Count == 0) break;

            foreach (var c in lote)
            {
                try
                {
                    var xml = await _almacen.LeerAsync(c.RutaArchivo!, ct);
                    using var ms = new MemoryStream(xml);
                    c.AplicarDatosFiscales(Cfdi.CfdiParser.Parse(ms));
                    empresas.Add(c.EmpresaId);
                    releidos++;
                }
                catch (Exception ex) when (ex is FormatException or System.Xml.XmlException or IOException or UnauthorizedAccessException)
                {
                    fallas.Add($"{c.Uuid}: {ex.Message}");
                }
            }
            await _db.SaveChangesAsync(ct);
            _db.ChangeTracker.Clear();
            ultimoId = lote[^1].Id;
        }

        if (fallas.Count > 0)
        {
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                Tipo = TipoEvento.Reproceso,
                Exito = false,
                Mensaje = Recortar($"Reproceso fiscal V18: {releidos} CFDI releídos; no se pudo releer el XML de {fallas.Count}. {string.Join(" ", fallas)}"),
            });
            await _db.SaveChangesAsync(ct);
        }

        if (empresas.Count > 0)
            _avisoPendientes?.Reevaluar(empresas, FuentePendientes.Ieps);
    }

    /// <summary>
    /// Caps text at 4000 characters. A 5000-character message keeps its first 4000.
    /// </summary>
    private static string Recortar(string texto)
        => texto.Length > 4000 ? texto[..4000] : texto;
}
