using DescargaXML.Core.Actualizaciones;
using DescargaXML.Core.Licencias;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;

namespace DescargaXML.Web.Pages;

// Panel de actualizaciones: ver qué hay y aprobar una versión concreta.
[Authorize(Policy = "SoloAdministrador")]
public class ActualizacionesModel : PageModel
{
    // En una copia de prueba no se procesan jobs ni se aplican actualizaciones.
    private bool ProcesarJobs => _config.GetValue("Hangfire:ProcesarJobs", defaultValue: true);

    private readonly IConsultaActualizaciones _consulta;
    private readonly ILectorServicioActualizador _servicio;
    private readonly IConfiguration _config;
    private readonly IRegistroSolicitud _registro;
    private readonly ILogger<ActualizacionesModel> _logger;

    public ActualizacionesModel(
        IConsultaActualizaciones consulta,
        ILectorServicioActualizador servicio,
        IConfiguration config,
        IRegistroSolicitud registro,
        ILogger<ActualizacionesModel> logger)
    {
        _consulta = consulta;
        _servicio = servicio;
        _config = config;
        _registro = registro;
        _logger = logger;
    }

    public VistaActualizaciones Vista { get; private set; } = default!;

    public string? Mensaje { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarAsync(ct);
    }

    // El botón manda una versión concreta, nunca "la última": pueden pasar horas entre que
    // alguien abre la página y pulsa.
    public async Task<IActionResult> OnPostAplicarAsync(string version, CancellationToken ct)
    {
        // Each branch only sets Mensaje; the page is reloaded below in every case so the view
        // reflects the outcome.
        if (string.IsNullOrWhiteSpace(version))
        {
            Mensaje = "Elige una versión para aplicar.";
        }
        else if (!ProcesarJobs)
        {
            Mensaje = "Esta es una copia de prueba: aquí no se aplican actualizaciones.";
        }
        else
        {
            // Approval comes first, and the mark is written only after it succeeds, so a failed
            // approval never leaves a mark.
            ResultadoAprobacion resultado = await _consulta.AprobarAsync(version, ct);

            if (!resultado.Exito)
            {
                Mensaje = "No se pudo pedir la actualización: " + resultado.Error;
            }
            else
            {
                // Aprobada la versión, se guarda la marca para el servicio; si eso falla, la
                // aprobación ya hecha se aplica en la siguiente revisión.
                try
                {
                    // A cancellation is not caught here: it propagates with the approval already
                    // done, no mark saved and no message.
                    await _registro.RegistrarAsync(version, ct);
                    Mensaje = $"Listo: Control Agent {version} empieza a aplicarse en un minuto. " +
                              "Si hay una descarga en curso, espera a que termine (máximo 15 minutos). " +
                              "El sitio se detiene unos minutos.";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex,
                        "dcal aceptó la aprobación de {Version}, pero no se pudo guardar la marca para el servicio.",
                        version);
                    Mensaje = $"Listo: Control Agent {version} se aplicará en la siguiente revisión, en menos de una hora. " +
                              "El sitio se detendrá unos minutos.";
                }
            }
        }

        // Reloaded after the action so the view includes the approval just made.
        await CargarAsync(ct);
        return Page();
    }

    private async Task CargarAsync(CancellationToken ct)
    {
        if (ProcesarJobs)
        {
            // The only place the update source is queried; in a test copy nothing outside is
            // called.
            var consulta = await _consulta.ConsultarAsync(ct);
            // ProcesarJobs is always true in this branch.
            Vista = VistaActualizaciones.Desde(
                consulta, VersionProducto.Actual, _servicio.Leer(), ProcesarJobs);
        }
        else
        {
            // En la copia se ve lo que trae el instalador y ya está, sin llamar a nadie.
            Vista = VistaActualizaciones.DeCopia(VersionProducto.Actual, _servicio.Leer());
        }
    }
}
