using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Cancela los jobs programados mientras la licencia está bloqueada. El estado
/// se consulta con <see cref="IEstadoLicencia.ObtenerEstadoAsync"/>.
///
/// Excepción: el job de <b>renovación</b> nunca se cancela. Si se cancelara,
/// la licencia no podría recuperarse sola de un estado bloqueado.
/// </summary>
public sealed class FiltroLicenciaHangfire(IServiceScopeFactory alcances) : JobFilterAttribute, IServerFilter
{
    /// <summary>
    /// Hangfire calls this before each job runs. Setting Canceled skips the job method.
    /// </summary>
    public void OnPerforming(PerformingContext contexto)
    {
        if (DebeCancelar(contexto.BackgroundJob.Job))
            contexto.Canceled = true;
    }

    public void OnPerformed(PerformedContext contexto)
    {
    }

    /// <summary>Visible para pruebas: la decisión sin la maquinaria de Hangfire.</summary>
    public bool DebeCancelar(Job job)
    {
        // El único trabajo que no se cancela nunca: es el que recupera una
        // licencia caída.
        if (job.Type == typeof(RenovacionLicenciaJob)) return false;

        try
        {
            // The filter lives for the life of the server, so services are resolved in a fresh
            // scope that is disposed when the decision ends.
            using var alcance = alcances.CreateScope();
            // Blocks on the async call because IServerFilter hooks are synchronous.
            var estado = alcance.ServiceProvider.GetRequiredService<IEstadoLicencia>()
                .ObtenerEstadoAsync(CancellationToken.None).GetAwaiter().GetResult();

            if (!estado.Bloqueada) return false;

            // Se registra el motivo para que la cancelación deje rastro. El
            // dedup evita repetir la fila en cada disparo dentro de la hora.
            try
            {
                var db = alcance.ServiceProvider.GetRequiredService<AppDbContext>();
                // For type X and method Y this gives "X.Y".
                var nombreJob = job.Type.Name + "." + job.Method.Name;

                var mensaje = $"Trabajo cancelado porque la licencia no está vigente ({estado.Mensaje}): {nombreJob}.";
                // The dedup window is one hour, so a job blocked on every trigger leaves at most
                // one row per hour.
                var desde = DateTime.UtcNow.AddHours(-1);
                // Anclado al final del mensaje: un nombre de trabajo contenido
                // dentro de otro no cuenta como ya registrado.
                var sufijo = nombreJob + ".";
                var yaRegistrado = db.Logs.Any(l => l.Tipo == TipoEvento.Licencia
                    && l.TimestampUtc >= desde
                    && l.Mensaje.EndsWith(sufijo));

                if (!yaRegistrado)
                {
                    db.Logs.Add(new LogEvento
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Tipo = TipoEvento.Licencia,
                        Exito = false,
                        Mensaje = mensaje.Length > 1000 ? mensaje[..1000] : mensaje
                    });
                    db.SaveChanges();
                }
            }
            catch (Exception)
            {
                // Diagnóstico best-effort: si la base falla, la cancelación se
                // mantiene y el trabajo simplemente no se registra esta vez.
            }

            return true;
        }
        catch (Exception)
        {
            // Si no se puede consultar la licencia, no se cancela por esto.
            return false;
        }
    }
}
