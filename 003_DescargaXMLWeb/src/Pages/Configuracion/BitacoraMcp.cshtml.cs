using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Bitácora de acciones de la IA, a petición del cliente. Solo el administrador la ve.</summary>
[Authorize(Policy = Politicas.SoloAdministrador)]
public class BitacoraMcpModel : PageModel
{
    private const string FormatoFecha = "yyyy-MM-dd";

    private readonly ServicioBitacoraMcp _bitacora;
    private readonly TimeProvider _reloj;

    public BitacoraMcpModel(ServicioBitacoraMcp bitacora, TimeProvider reloj)
    {
        _bitacora = bitacora;
        _reloj = reloj;
        Pagina = 1;
        // Starting with an empty page means the view never sees a null list. Pagina starts at 1 so
        // that a request without the parameter stays on page 1.
        Lista = new PaginaBitacoraMcp(Array.Empty<RegistroBitacoraMcp>(), 1, false, false);
    }

    [BindProperty(SupportsGet = true)]
    public string? DesdeTexto { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? HastaTexto { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Resultado { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Usuario { get; set; }

    /// <summary>
    /// The query key is "Plataforma", the same key RutaPagina writes. Changing one without the
    /// other drops the filter when paging.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "Plataforma")]
    public string? PlataformaTexto { get; set; }

    [BindProperty(SupportsGet = true)]
    public int Pagina { get; set; }

    /// <summary>Los filtros ya validados, para armar el enlace de cada página.</summary>
    public FiltroBitacoraMcp Filtro { get; private set; } = null!;

    public PaginaBitacoraMcp Lista { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Hora de México, a petición: los registros se guardan en UTC y aquí se muestran locales.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

        // Si no trae fechas, se filtra por la última semana; un movimiento de hace medio año no
        // estorba ver lo que pasó hoy.
        var desde = Analizar(DesdeTexto) ?? hoy.AddDays(-6);
        // With no dates, desde is six days back and hasta is today, which gives seven days with
        // both ends included. An unreadable date falls back the same way.
        var hasta = Analizar(HastaTexto) ?? hoy;

        // Page 0 or a negative page becomes page 1.
        Filtro = new FiltroBitacoraMcp(
            desde, hasta, Resultado, Usuario, Math.Max(1, Pagina), AnalizarPlataforma(PlataformaTexto));
        Lista = await _bitacora.ConsultarAsync(Filtro, ct);
    }

    /// <summary>Fechas ya normalizadas, para la página siguiente del paginador.</summary>
    public string DesdeCampo => Filtro.Desde.ToString(FormatoFecha, CultureInfo.InvariantCulture);

    public string HastaCampo => Filtro.Hasta.ToString(FormatoFecha, CultureInfo.InvariantCulture);

    /// <summary>
    /// Dates go out normalized, so a bad date in the query becomes the default date in every link.
    /// The other filters go out as typed. This needs Filtro, so it only works after OnGetAsync.
    /// </summary>
    public IDictionary<string, string?> RutaPagina(int pagina) => new Dictionary<string, string?>
    {
        ["DesdeTexto"] = DesdeCampo,
        ["HastaTexto"] = HastaCampo,
        ["Resultado"] = Resultado,
        ["Usuario"] = Usuario,
        ["Plataforma"] = PlataformaTexto,
        ["Pagina"] = pagina.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>De dónde llamó el MCP; un registro anterior a esto no lo sabía y se llamaba «Claude».</summary>
    public static string EtiquetaPlataforma(RegistroBitacoraMcp registro) =>
        registro.Plataforma switch
        {
            null => registro.Entrada == EntradaMcp.TokenPersonal ? "Cliente local"
                : registro.Herramienta == HerramientaBitacoraMcp.RechazoPlataforma ? "—"
                : "Claude",
            Plataforma.Claude => "Claude",
            Plataforma.ChatGPT => "ChatGPT",
            Plataforma.Gemini => "Gemini",
            Plataforma.Local => "Cliente local",
            _ => "—",
        };

    /// <summary>
    /// Invariant culture keeps the slashes in the format as slashes, whatever the server culture.
    /// </summary>
    public static string FechaLocal(DateTime fechaUtc) =>
        HoraMexico.DesdeUtc(fechaUtc).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    public static string Entrada(EntradaMcp entrada) => entrada == EntradaMcp.TokenPersonal
        ? "Token personal"
        : "Conexión OAuth";

    /// <summary>Las entradas que la bitácora anota cuando la petición se para en la puerta, no en una herramienta.</summary>
    public static bool EsRechazoPuerta(string herramienta) =>
        herramienta is HerramientaBitacoraMcp.RechazoLicencia or HerramientaBitacoraMcp.RechazoPlataforma
            or HerramientaBitacoraMcp.RechazoPermiso;

    public static string TextoHerramienta(string herramienta) => herramienta switch
    {
        HerramientaBitacoraMcp.RechazoLicencia => "Licencia sin el módulo de IA",
        HerramientaBitacoraMcp.RechazoPlataforma => "Plataforma apagada por el administrador",
        HerramientaBitacoraMcp.RechazoPermiso => "Usuario sin permiso o inactivo",
        _ => herramienta,
    };

    public static string EtiquetaResultado(ResultadoMcp resultado) => resultado switch
    {
        ResultadoMcp.Correcto => "Correcto",
        ResultadoMcp.Rechazado => "Rechazado",
        _ => "Error",
    };

    public static string ClaseResultado(ResultadoMcp resultado) => resultado switch
    {
        ResultadoMcp.Correcto => "dx-estado-ok",
        ResultadoMcp.Rechazado => "dx-estado-alerta",
        _ => "dx-estado-error",
    };

    /// <summary>
    /// TryParse also accepts a number such as "99", which IsDefined then rejects. It is
    /// case-sensitive, and empty text means no platform filter.
    /// </summary>
    private static Plataforma? AnalizarPlataforma(string? texto) =>
        Enum.TryParse(texto, out Plataforma plataforma) && Enum.IsDefined(plataforma) ? plataforma : null;

    /// <summary>
    /// Only the exact yyyy-MM-dd form counts. A one-digit month, another separator, null or empty
    /// text gives null.
    /// </summary>
    private static DateOnly? Analizar(string? texto) =>
        DateOnly.TryParseExact(texto, FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha
            : null;
}
