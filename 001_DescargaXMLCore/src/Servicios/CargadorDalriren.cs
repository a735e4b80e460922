using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DescargaXML.Core.Datos;
namespace DescargaXML.Core.Servicios;
/// <summary>Envía a DALRIREN los CFDI ya descargados de empresas con ADD.</summary>
public sealed class CargadorDalriren
{
    private readonly AppDbContext _db;
    private readonly IDalrirenDocumentos _dalriren;
    private readonly IAlmacenArchivos _almacen;
    private readonly SincronizadorEstatusAdd _sincronizador;
    private readonly ILogger<CargadorDalriren>? _log;

    public CargadorDalriren(
        AppDbContext db,
        IDalrirenDocumentos dalriren,
        IAlmacenArchivos almacen,
        SincronizadorEstatusAdd sincronizador,
        ILogger<CargadorDalriren>? log = null)
    {
        _db = db;
        _dalriren = dalriren;
        _almacen = almacen;
        _sincronizador = sincronizador;
        _log = log;
    }

    /// <summary>
    /// Sube un CFDI a DALRIREN si su empresa tiene ADD y aún no fue cargado. Devuelve <c>true</c> si queda
    /// (o ya estaba) cargado; <c>false</c> si no procedía o falló el envío.
    /// </summary>
    public async Task<bool> CargarAsync(int cfdiId, CancellationToken ct)
    {
        var cfdi = await _db.Cfdis
            .Include(c => c.Empresa)
            .FirstOrDefaultAsync(c => c.Id == cfdiId, ct);
        // El CFDI pudo eliminarse con su empresa entre el descargado y este envío.
        if (cfdi is null)
        {
            _log?.LogWarning("Carga al ADD omitida: ya no existe el CFDI con Id {CfdiId}.", cfdiId);
            return false;
        }
        // A CFDI without a company is a data error, so this throws instead of returning false.
        var empresa = cfdi.Empresa ?? throw new InvalidOperationException($"El CFDI {cfdiId} no tiene empresa asociada.");

        // No se siguen tocando datos de una empresa que se está borrando.
        if (await ServicioEliminacionEmpresa.HayEliminacionVigenteAsync(_db, empresa.Id, DateTime.UtcNow, ct))
        {
            _log?.LogWarning("Carga al ADD omitida: la empresa del CFDI {CfdiId} se está eliminando.", cfdiId);
            return false;
        }

        // Companies without ADD are skipped with no log entry.
        if (!empresa.TieneAdd) return false;
        // Returns before the file check and does not sync the status again.
        if (cfdi.Estado == EstadoCfdi.CargadoDalriren) return true;         // ya subido (idempotente)
        if (cfdi.RutaArchivo is null)
        {
            // The event is saved so the skip shows up in the log.
            Registrar(cfdi, false, $"UUID {cfdi.Uuid} todavía no tiene XML descargado (Estado={cfdi.Estado}); no se puede cargar a DALRIREN.");
            await _db.SaveChangesAsync(ct);
            return false;
        }

        // Stays null when the document already existed in DALRIREN, so the sync then gets no document
        // id.
        string? guidDoc = null;
        try
        {
            // Si el documento ya está en DALRIREN, lo damos por cargado en vez de duplicarlo.
            if (await _dalriren.ExisteCfdiAsync(cfdi.Uuid, ct))
            {
                MarcarCargado(cfdi);
                Registrar(cfdi, true, $"UUID {cfdi.Uuid} ya existía en DALRIREN; no se volvió a subir.");
                await _db.SaveChangesAsync(ct);
            }
            else
            {
                var xml = await _almacen.LeerAsync(cfdi.RutaArchivo, ct);
                guidDoc = await _dalriren.AgregarDocumentoAsync(empresa.GuidEmpresaDalriren, empresa.TipoDocumentoDalriren, xml, cfdi.Uuid + ".xml", ct);
                // Attempts are counted only when a real upload was made.
                cfdi.Intentos++;
                MarcarCargado(cfdi);
                Registrar(cfdi, true, $"UUID {cfdi.Uuid} cargado a DALRIREN.");
                await _db.SaveChangesAsync(ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            cfdi.Intentos++;
            cfdi.Estado = EstadoCfdi.ErrorCargaDalriren;
            cfdi.UltimoError = Recortar(ex.Message);
            Registrar(cfdi, false, $"Falló la carga del UUID {cfdi.Uuid}: {ex.Message}");
            await _db.SaveChangesAsync(ct);
            return false;
        }

        // Sync runs only after the loaded state is saved. It is outside the try, so its failures
        // propagate and the CFDI stays loaded.
        await _sincronizador.SincronizarAsync(cfdi.Id, guidDoc, ct);
        return true;
    }

    private static void MarcarCargado(CfdiDescargado cfdi)
    {
        cfdi.Estado = EstadoCfdi.CargadoDalriren;
        cfdi.CargadoDalrirenUtc = DateTime.UtcNow;
        cfdi.UltimoError = null;
    }

    private void Registrar(CfdiDescargado cfdi, bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = cfdi.EmpresaId,
            CfdiDescargadoId = cfdi.Id,
            LoteDescargaId = cfdi.LoteDescargaId,
            Tipo = TipoEvento.CargaDalriren,
            Exito = exito,
            Mensaje = Recortar(mensaje)
        });
    }

    /// <summary>
    /// Caps the text at 4000 characters. A 5000-character message keeps its first 4000.
    /// </summary>
    private static string Recortar(string texto) => texto.Length > 4000 ? texto[..4000] : texto;
}
