using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Licencias;
using Pelterio.Licencias.Cliente.Estado;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Página Licencia en pausa. Página a la que se envía al operador cuando la licencia no está usable.
/// </summary>
[AllowAnonymous]
public class LicenciaBloqueadaModel : PageModel
{
    private readonly IEstadoLicencia _licencia;

    public LicenciaBloqueadaModel(IEstadoLicencia licencia)
    {
        _licencia = licencia;
    }

    /// <summary>
    /// Indica si la licencia no se ha registrado todavía.
    /// </summary>
    public bool SinRegistro { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var estado = await _licencia.ObtenerEstadoAsync(ct);
        // Only the SinRegistro reason sets the flag. Every other reason for blocking leaves it
        // false.
        SinRegistro = estado.Motivo == MotivoLicencia.SinRegistro;
    }
}
