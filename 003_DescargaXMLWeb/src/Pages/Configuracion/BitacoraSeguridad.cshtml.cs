using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>La bitácora de acceso a petición del cliente. Solo el administrador la ve.</summary>
[Authorize(Policy = Politicas.SoloAdministrador)]
public class BitacoraSeguridadModel : PageModel
{
    private const string FormatoFecha = "yyyy-MM-dd";

    private readonly ConsultaBitacoraSeguridad _consulta;
    private readonly TimeProvider _reloj;

    public BitacoraSeguridadModel(ConsultaBitacoraSeguridad consulta, TimeProvider reloj)
    {
        _consulta = consulta;
        _reloj = reloj;
        Pagina = 1;
        // As on the other log page, this gives an empty page before the query and page 1 when the
        // parameter is absent.
        Lista = new PaginaBitacoraSeguridad(Array.Empty<RegistroBitacoraSeguridad>(), 1, false, false);
    }

    [BindProperty(SupportsGet = true)]
    public string? DesdeTexto { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? HastaTexto { get; set; }

    /// <summary>
    /// This is an enum, so when it is missing or unreadable it keeps its default value. RutaPagina
    /// sends it back by name.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public ResultadoBitacora Resultado { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Texto { get; set; }

    [BindProperty(SupportsGet = true)]
    public int Pagina { get; set; }

    /// <summary>Los filtros ya validados, para armar el enlace de cada página.</summary>
    public FiltroBitacoraSeguridad Filtro { get; private set; } = null!;

    public PaginaBitacoraSeguridad Lista { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Las fechas que no traiga la petición salen del filtro por omisión de la consulta.
        var porOmision = ConsultaBitacoraSeguridad.FiltroPorOmision(_reloj.GetUtcNow().UtcDateTime);

        // La página normaliza las fechas antes de pasarlas a la consulta.
        var desde = Analizar(DesdeTexto) ?? porOmision.Desde;
        var hasta = Analizar(HastaTexto) ?? porOmision.Hasta;

        // Page 0 or below becomes page 1.
        Filtro = new FiltroBitacoraSeguridad(desde, hasta, Resultado, Texto, Math.Max(1, Pagina));
        Lista = await _consulta.ConsultarAsync(Filtro, ct);
    }

    /// <summary>Fechas ya normalizadas, para la página siguiente del paginador.</summary>
    public string DesdeCampo => Filtro.Desde.ToString(FormatoFecha, CultureInfo.InvariantCulture);

    public string HastaCampo => Filtro.Hasta.ToString(FormatoFecha, CultureInfo.InvariantCulture);

    public IDictionary<string, string?> RutaPagina(int pagina) => new Dictionary<string, string?>
    {
        ["DesdeTexto"] = DesdeCampo,
        ["HastaTexto"] = HastaCampo,
        ["Resultado"] = Resultado.ToString(),
        ["Texto"] = Texto,
        ["Pagina"] = pagina.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Lo ve el cliente, no el soporte: la hora de México.</summary>
    public static string FechaLocal(DateTime fechaUtc) =>
        HoraMexico.DesdeUtc(fechaUtc).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Clase y texto del estado.</summary>
    public static (string Clase, string Texto) Estado(RegistroBitacoraSeguridad registro)
    {
        // Success is checked first, so a successful entry always shows as Correcto even if
        // EsBloqueo is set.
        if (registro.Exito)
        {
            return ("dx-estado-ok", "Correcto");
        }

        // Among failures, a lockout shows as an alert and any other failure as an error.
        return registro.EsBloqueo ? ("dx-estado-alerta", "Bloqueo") : ("dx-estado-error", "Fallo");
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form counts. Anything else falls back to the default date.
    /// </summary>
    private static DateOnly? Analizar(string? texto) =>
        DateOnly.TryParseExact(texto, FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha
            : null;
}
