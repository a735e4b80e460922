/*
 * Refreshes the 69-B list. It reads the download address from job configuration row 1, downloads
 * the file through IDescargaListaEfos, parses it with LectorListaEfos and swaps the whole Efos
 * table inside one transaction. Unless the caller cancels, it then records an ActualizacionEfos
 * row and a log event with a single save. After that it asks IAvisoPendientes to re-evaluate every
 * active company and the installation. Failures become a stored message instead of an exception.
 * ActualizacionEfosJob is the Hangfire entry point and only forwards to ActualizarAsync.
 */
using System.Data.Common;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Efos;

/// <summary>Baja la lista 69-B del SAT y la guarda en sustitución completa.</summary>
public sealed class ServicioListaEfos
{
    private readonly AppDbContext _db;
    private readonly IDescargaListaEfos _descarga;
    private readonly IAvisoPendientes _aviso;
    private readonly TimeProvider _reloj;

    public ServicioListaEfos(AppDbContext db, IDescargaListaEfos descarga, IAvisoPendientes aviso, TimeProvider reloj)
    {
        _db = db;
        _descarga = descarga;
        _aviso = aviso;
        _reloj = reloj;
    }

    public async Task<ActualizacionEfos> ActualizarAsync(OrigenActualizacionEfos origen, CancellationToken ct)
    {
        // The time is read once, so the attempt row and the log event carry the same timestamp.
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // A missing row and a null UrlListaEfos both fall back to the built-in address.
        var url = await _db.ConfiguracionesJob.AsNoTracking().Where(c => c.Id == 1).Select(c => c.UrlListaEfos)
            .FirstOrDefaultAsync(ct) ?? "https://wu1agsprosta001.blob.core.windows.net/agsc-publicaciones/Datos_abiertos/Documents_AGAFF/Listado_completo_69-B.csv";

        string? error = null;
        ListaEfosLeida? lista = null;

        // If the download or the parse fails, the table is never touched. If the replacement
        // fails, its transaction is not committed.
        try
        {
            var bytes = await _descarga.DescargarAsync(url, ct);
            lista = LectorListaEfos.Leer(bytes, 1000);
            await ReemplazarTablaAsync(lista, ct);
        }
        catch (HttpRequestException e)
        {
            error = $"No se pudo bajar la lista del SAT ({e.Message}).";
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            error = $"No se pudo bajar la lista del SAT ({(string.IsNullOrWhiteSpace(e.Message) ? "tardó demasiado" : e.Message)}).";
        }
        catch (FormatException e)
        {
            error = e.Message;
        }
        catch (Exception e) when (e is DbUpdateException or DbException)
        {
            // Una falla de base de datos no cancela el token: se anota como intento fallido
            // con el mensaje más interno, que es el que explica la causa.
            var de = e;
            while (de.InnerException is not null) de = de.InnerException;
            error = $"No se pudo guardar la lista 69-B ({de.Message}).";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            error = $"No se pudo actualizar la lista 69-B ({e.Message}).";
        }

        var exito = error is null;

        if (!exito)
            // Lo que quedó pendiente en memoria no debe guardarse junto con el registro del intento.
            _db.ChangeTracker.Clear();

        // lista is non-null whenever error is null, because error stays null only if all three
        // steps ran. On failure Registros is 0, and the error text is cut to 1000 characters.
        var actualizacion = new ActualizacionEfos
        {
            FechaUtc = ahora,
            Origen = origen,
            Estado = exito ? EstadoActualizacionEfos.Exitosa : EstadoActualizacionEfos.Fallida,
            Registros = exito ? lista!.Registros.Count : 0,
            InformacionAl = exito ? lista!.InformacionAl : null,
            Error = error is null ? null : error.Length > 1000 ? error[..1000] : error,
        };

        _db.ActualizacionesEfos.Add(actualizacion);
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora,
            Tipo = TipoEvento.Efos,
            Exito = exito,
            Mensaje = exito
                ? $"Lista 69-B: {actualizacion.Registros} RFC, actualizada al {actualizacion.InformacionAl?.ToString("dd/MM/yyyy") ?? "fecha desconocida"}"
                : error!,
        });
        await _db.SaveChangesAsync(ct);

        // Avisos para todas las empresas con acceso activo: la lista es global.
        var empresasActivas = await _db.Empresas.Where(e => e.Activa).OrderBy(e => e.Id).Select(e => e.Id)
            .ToListAsync(ct);
        // A failed run still re-evaluates every active company, only with FuentePendientes.Ninguna
        // instead of Efos.
        _aviso.Reevaluar(empresasActivas, exito ? FuentePendientes.Efos : FuentePendientes.Ninguna);

        _aviso.ReevaluarInstalacion();
        return actualizacion;
    }

    /// <summary>
    /// Borra y vuelve a llenar la tabla en una sola transacción.
    /// </summary>
    private async Task ReemplazarTablaAsync(ListaEfosLeida lista, CancellationToken ct)
    {
        // ExecuteDeleteAsync runs directly in the database and bypasses the change tracker, and
        // then the new rows are inserted. If anything throws before CommitAsync, disposing the
        // uncommitted transaction rolls it back, so the old rows remain.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await _db.Efos.ExecuteDeleteAsync(ct);
        _db.Efos.AddRange(lista.Registros);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
}

/// <summary>Lo que pone a correr Hangfire todos los días.</summary>
public sealed class ActualizacionEfosJob
{
    private readonly ServicioListaEfos _servicio;
    public ActualizacionEfosJob(ServicioListaEfos servicio) => _servicio = servicio;

    /// <summary>
    /// A second run waits up to 600 seconds for the lock. Attempts = 0 keeps Hangfire from
    /// retrying, since ActualizarAsync records its own failures.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 0)]
    public Task EjecutarAsync(OrigenActualizacionEfos origen, CancellationToken ct)
        => _servicio.ActualizarAsync(origen, ct);
}
