using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Carga al ADD las retenciones que ya quedaron en disco, en cuanto acaba su descarga. Antes de
/// subirla revisa si la retención ya está en el ADD para no duplicarla.
/// </summary>
public sealed class CargadorRetencionesAdd
{
    private readonly AppDbContext _db;
    private readonly IDalrirenDocumentos _dalriren;
    private readonly ILectorAdd _lector;
    private readonly IAlmacenArchivos _almacen;
    // Ayuda diagnóstica, opcional.
    private readonly ILogger<CargadorRetencionesAdd>? _log;

    public const string TipoDocumentoAdd = "Retenciones";

    /// <summary>
    /// El aviso del error 714 que se guarda como error de la retención.
    /// </summary>
    public const string MensajeCertificadosPac =
        "El ADD no pudo validar el documento. Revisa que los certificados del PAC estén actualizados en el ADD.";

    public CargadorRetencionesAdd(
        AppDbContext db,
        IDalrirenDocumentos dalriren,
        ILectorAdd lector,
        IAlmacenArchivos almacen,
        ILogger<CargadorRetencionesAdd>? log = null)
    {
        _log = log;
        _db = db;
        _dalriren = dalriren;
        _lector = lector;
        _almacen = almacen;
    }

    /// <summary>
    /// Toma la retención recién descargada y la sube al ADD. Si ya estaba en el ADD sólo se marca
    /// como cargada.
    /// </summary>
    /// <returns>true si al final quedó cargada; false si falló (el motivo va en UltimoError) o si
    /// la retención, su empresa o el ADD ya no permiten la carga.</returns>
    public async Task<bool> CargarAsync(int retencionId, CancellationToken ct)
    {
        var r = await _db.Retenciones
            .Include(x => x.Empresa)
            .FirstOrDefaultAsync(x => x.Id == retencionId, ct);

        if (r is null)
        {
            // La fila se borró entre que llegó el aviso y esta lectura.
            _log?.LogWarning(
                "Carga al ADD omitida: ya no existe la retención con Id {RetencionId}.", retencionId);
            return false;
        }

        // La empresa se está eliminando: no se carga nada más de ella.
        if (await ServicioEliminacionEmpresa.HayEliminacionVigenteAsync(
                _db, r.EmpresaId, DateTime.UtcNow, ct))
        {
            _log?.LogWarning(
                "Carga al ADD omitida: la empresa de la retención {RetencionId} se está eliminando.", retencionId);
            return false;
        }

        // An already loaded retention returns true without contacting the ADD. This runs after the
        // deletion check, so a company being deleted still returns false.
        if (r.EstadoCarga == EstadoCfdi.CargadoDalriren)
            return true;

        var empresa = r.Empresa;
        if (empresa is null || !empresa.TieneAdd)
            return false;

        // Empresa cannot be null here because the previous check returned on null.
        var guidEmpresa = r.Empresa.GuidEmpresaDalriren;

        // Red de seguridad contra la duplicidad: si la retención ya está en el ADD no se vuelve a
        // subir. Si la revisión falla, se registra y se intenta cargar de todos modos.
        DocumentoAdd? existente = null;
        // A failed lookup never stops the upload. Only cancellation propagates.
        try
        {
            existente = await _lector.BuscarRetencionPorUuidAsync(guidEmpresa, r.Uuid, ct);
        }
        catch (BaseAddNoDisponibleException)
        {
            Log(r, true, "No se encontró la base de otros documentos del ADD; se carga sin revisar si ya existía.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(r, false, $"No se pudo revisar si la retención {r.Uuid} ya estaba en el ADD " +
                $"({ex.Message}); se intenta cargar.");
        }

        // This branch does not upload and does not increment Intentos. It keeps the GUID the ADD
        // already has.
        if (existente is not null)
        {
            Marcar(r, existente.GuidDocument);
            Log(r, true, $"La retención {r.Uuid} ya estaba en el ADD; no se volvió a subir.");
            await _db.SaveChangesAsync(ct);
            return true;
        }

        try
        {
            var contenido = await _almacen.LeerAsync(r.RutaArchivo, ct);

            // The attempt counts before the upload call, so a failed upload also increments
            // Intentos. A failure reading the file from the store does not count as an attempt.
            r.Intentos++;
            var guid = await _dalriren.AgregarDocumentoAsync(
                guidEmpresa, TipoDocumentoAdd, contenido, $"{r.Uuid}.xml", ct);

            Marcar(r, guid);
            Log(r, true, $"Retención {r.Uuid} cargada al ADD.");
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // El error 714 se guarda con el aviso de certificados; el error crudo va en el log.
            if (CodigoCertificadoPac.IsMatch(ex.Message))
            {
                return await FallarAsync(r, MensajeCertificadosPac,
                    "El ADD no pudo validar el documento. " +
                    "Revisa que los certificados del PAC estén actualizados en el ADD. " +
                    "Detalle: " + ex.Message, ct);
            }

            // Any other error keeps the raw exception message for both the user and the log.
            return await FallarAsync(r, ex.Message, ex.Message, ct);
        }
    }

    /// <summary>
    /// UltimoError is cleared so a retention that failed before shows no stale error once it is
    /// loaded.
    /// </summary>
    private static void Marcar(RetencionDescargada r, string? guid)
    {
        r.EstadoCarga = EstadoCfdi.CargadoDalriren;
        r.GuidDocumentAdd = guid;
        r.CargadoAddUtc = DateTime.UtcNow;
        r.UltimoError = null;
    }

    private async Task<bool> FallarAsync(RetencionDescargada r, string errorUsuario, string detalleLog,
        CancellationToken ct)
    {
        // This SaveChangesAsync also saves the Intentos increment and any pending events from the
        // lookup step.
        r.EstadoCarga = EstadoCfdi.ErrorCargaDalriren;
        r.UltimoError = RegistroRetenciones.Recortar(errorUsuario);
        Log(r, false, $"Falló la carga de la retención {r.Uuid}: {detalleLog}");
        await _db.SaveChangesAsync(ct);
        return false;
    }

    /// <summary>
    /// This only adds the event to the context. It is saved by the next SaveChangesAsync, so it is
    /// lost if cancellation comes first.
    /// </summary>
    private void Log(RetencionDescargada r, bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = r.EmpresaId,
            LoteRetencionesId = r.LoteRetencionesId,
            Tipo = TipoEvento.CargaDalriren,
            Exito = exito,
            Mensaje = RegistroRetenciones.Recortar(mensaje),
        });
    }

    /// <summary>Reconoce el error 714 del ADD en el mensaje de la excepción.</summary>
    private static readonly Regex CodigoCertificadoPac = new(@"\berror 714:", RegexOptions.Compiled);
}
