using System.Data.Common;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Hace coincidir en el ADD el estatus de un XML con el que tiene la App.
/// <para>
/// Antes de escribir se lee el valor actual del ADD y, si ya es el que corresponde,
/// no se escribe; solo se guarda el valor leído. Si el UUID no aparece en el ADD y no
/// se conoce el documento, el estatus queda pendiente y se anota en la bitácora.
/// Las fallas se atrapan y se anotan para que el respaldo reintente más tarde.
/// </para>
/// </summary>
public sealed class SincronizadorEstatusAdd
{
    /// <summary>Largo máximo del estatus del ADD que se guarda.</summary>
    private const int LargoEstatusAdd = 50;

    private readonly AppDbContext _db;
    private readonly ILectorAdd _lector;
    private readonly IDalrirenDocumentos _dalriren;

    public SincronizadorEstatusAdd(AppDbContext db, ILectorAdd lector, IDalrirenDocumentos dalriren)
    {
        _db = db;
        _lector = lector;
        _dalriren = dalriren;
    }

    /// <summary>
    /// Alinea el estatus de un comprobante con el de la App. <c>true</c> si su
    /// estatus en el ADD ya es el de la App (se haya escrito ahora o ya lo fuera).
    /// </summary>
    /// <param name="guidDocConocido">
    /// GUID de un documento del ADD ya conocido; se usa cuando la búsqueda por UUID
    /// no encuentra el documento.
    /// </param>
    public async Task<bool> SincronizarAsync(int cfdiId, string? guidDocConocido, CancellationToken ct)
    {
        // Empresa is loaded with the item because GuidEmpresaDalriren and TipoDocumentoDalriren are needed
        // for the read and the write.
        var cfdi = await _db.Cfdis.Include(c => c.Empresa)
            .FirstOrDefaultAsync(c => c.Id == cfdiId, ct);

        // Solo los ya cargados al DALRIREN llevan estatus en el ADD.
        if (cfdi?.Empresa == null || cfdi.Estado != EstadoCfdi.CargadoDalriren)
        {
            // Returns without stamping the review time or saving anything.
            return false;
        }

        var empresa = cfdi.Empresa;

        // Se fija el horario de revisión para que el respaldo rote entre comprobantes.
        var revisadoUtc = DateTime.UtcNow;
        // This tracked stamp is lost when a failure clears the tracker, which is why
        // RegistrarFalloAsync writes it again directly.
        cfdi.EstatusAddRevisadoUtc = revisadoUtc;

        try
        {
            var documento = await _lector.BuscarPorUuidAsync(empresa.GuidEmpresaDalriren, cfdi.Uuid, ct);

            if (documento == null)
            {
                if (string.IsNullOrWhiteSpace(guidDocConocido))
                {
                    Registrar(cfdi, false,
                        $"UUID {cfdi.Uuid} no se encontró en el ADD; el estatus queda pendiente.");
                    // This save persists the review stamp together with the log entry.
                    await _db.SaveChangesAsync(ct);
                    return false;
                }

                // A known GUID lets the write go ahead even though the UUID search found nothing;
                // the current ADD value is then treated as null.
                documento = new DocumentoAdd(guidDocConocido, null);
            }

            var deseado = ReglaEstatusAdd.Deseado(cfdi, empresa);

            if (ReglaEstatusAdd.DebeEscribir(documento.MetadataEstatusApp, deseado))
            {
                await _dalriren.ActualizarEstatusAsync(
                    empresa.GuidEmpresaDalriren, empresa.TipoDocumentoDalriren, documento.GuidDocument, deseado, ct);

                // EstatusAdd takes the desired value only after the ADD write returns.
                cfdi.EstatusAdd = deseado;
                Registrar(cfdi, true,
                    $"UUID {cfdi.Uuid}: estatus en el ADD '{Mostrar(documento.MetadataEstatusApp)}' → '{deseado}'.");
            }
            else
            {
                // Coincide: se guarda SOLO el valor real leído, recortado al largo del campo.
                var normalizado = documento.MetadataEstatusApp.Trim();
                // A 60-character value keeps its first 50 characters.
                cfdi.EstatusAdd = normalizado.Length <= LargoEstatusAdd
                    ? normalizado
                    : normalizado[..LargoEstatusAdd];
            }

            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception fallo) when (fallo is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // La falla del ADD se atrapa, se anota y se deja que el trabajo
            // continúe: el respaldo reintentará en la próxima corrida.
            await RegistrarFalloAsync(cfdi, revisadoUtc,
                $"No se pudo sincronizar el estatus en el ADD del UUID {cfdi.Uuid}: {fallo.Message}", ct);
            // Only a cancellation of this call's own token escapes. Any other
            // OperationCanceledException is logged as an ordinary failure.
            return false;
        }
    }

    /// <summary>
    /// Anota una falla fijando al mismo tiempo el horario de revisión, para que el
    /// respaldo no reintente este comprobante de inmediato.
    /// </summary>
    private async Task RegistrarFalloAsync(CfdiDescargado cfdi, DateTime revisadoUtc,
        string mensaje, CancellationToken ct)
    {
        // Tras una falla el contexto puede quedar con entidades rastreadas en un estado inservible:
        // sin esto, SaveChanges vuelve a disparar la misma falla y el aviso nunca se guarda.
        _db.ChangeTracker.Clear();

        try
        {
            // ExecuteUpdateAsync writes straight to the database, bypassing the cleared tracker,
            // so the review stamp persists even though its tracked change was discarded.
            await _db.Cfdis.Where(c => c.Id == cfdi.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.EstatusAddRevisadoUtc, revisadoUtc), ct);

            // cfdi is no longer tracked here; only the new log entry is added and saved.
            Registrar(cfdi, false, mensaje);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // La falla sigue activa y el respaldo reintentará; se conserva el contexto limpio.
            _db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Null or blank values are shown as "(vacío)".
    /// </summary>
    private static string Mostrar(string? valor) => string.IsNullOrWhiteSpace(valor) ? "(vacío)" : valor.Trim();

    private void Registrar(CfdiDescargado cfdi, bool exito, string mensaje)
    {
        // Messages longer than 4000 characters keep their first 4000.
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = cfdi.EmpresaId,
            CfdiDescargadoId = cfdi.Id,
            LoteDescargaId = cfdi.LoteDescargaId,
            Tipo = TipoEvento.EstatusAdd,
            Exito = exito,
            Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000]
        });
    }
}
