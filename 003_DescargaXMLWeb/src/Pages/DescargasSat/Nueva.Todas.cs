using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Hangfire;

namespace DescargaXML.Web.Pages.DescargasSat;

public partial class NuevaModel
{
    /// <summary>
    /// "Todas las empresas": la misma solicitud para cada empresa visible con e.firma utilizable, en
    /// segundo plano y una tras otra. Responde al momento con cuántas se pidieron y las omitidas con su motivo.
    /// </summary>
    private async Task<string> PedirTodasAsync(ServicioSolicitudManual servicio, ModalidadSolicitud modalidad,
        CancellationToken ct)
    {
        var visibles = await Acceso.EmpresasVisiblesAsync(ct, false);
        var evaluacion = ElegibilidadSolicitudManual.Evaluar(visibles, _reloj.GetUtcNow().UtcDateTime);
        if (evaluacion.Elegibles.Count > 0)
        {
            var ids = evaluacion.Elegibles.ToArray();
            var (desde, hasta, usuarioId) = (Desde, Hasta, UsuarioActual.Id(User));
            if (_jobs is not null)
                _jobs.Enqueue<SolicitudManualTodasJob>(j =>
                    j.EjecutarAsync(ids, desde, hasta, servicio, modalidad, usuarioId, CancellationToken.None));
            else
                await new SolicitudManualTodasJob(_db, _solicitante, _solicitanteRetenciones)
                    .EjecutarAsync(ids, desde, hasta, servicio, modalidad, usuarioId, ct);
        }
        return AvisoTodas(evaluacion.Elegibles.Count, evaluacion.Omitidas);
    }
}
