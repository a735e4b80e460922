using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.BuzonTributario;

/// <summary>
/// Buzón tributario de una empresa: notificaciones por abrir, notificados, solicitudes y comunicados del SAT
/// en el periodo elegido. Solo se ven las empresas propias.
/// </summary>
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ConsultaBuzonTributario _consulta;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly TimeProvider _reloj;

    public IndexModel(AppDbContext db, ConsultaBuzonTributario consulta, ServicioIntentosPortalSat intentos,
                      TimeProvider reloj)
    {
        _db = db;
        _consulta = consulta;
        _intentos = intentos;
        _reloj = reloj;
    }

    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Created on first use and bound to the signed-in user, so every access check in one request
    /// uses the same user id.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];

    // ---- filtros: de alcance, viajan en las rutas de cada botón ------------------------------------

    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    [BindProperty(SupportsGet = true)] public DateOnly? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateOnly? Hasta { get; set; }

    public Empresa? Empresa { get; private set; }
    public UltimaRevisionBuzon UltimaRevision { get; private set; }

    public IReadOnlyList<NotificacionPorAbrirBuzon> PorAbrirNotificaciones { get; private set; } =
        Array.Empty<NotificacionPorAbrirBuzon>();

    public IReadOnlyList<NotificacionListada> Notificados { get; private set; } = Array.Empty<NotificacionListada>();
    public IReadOnlyList<SolicitudVista> Solicitudes { get; private set; } = Array.Empty<SolicitudVista>();

    // La vitrina del Buzón Tributario junto a las notificaciones.
    public IReadOnlyList<ComunicadoBuzon> Comunicados { get; private set; } = Array.Empty<ComunicadoBuzon>();

    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new([], "dx-filtros", 0, false, "/BuzonTributario");

    /// <summary>Descarga el PDF de un documento de la notificación, si su empresa es del usuario.</summary>
    public async Task<IActionResult> OnGetPdfAsync(int id, DocumentosBuzon documento, CancellationToken ct)
    {
        // The notice's company is looked up before the PDF so the access check runs on that
        // company. An unknown notice id answers 404 without any access check.
        var empresaId = await _consulta.EmpresaDeNotificacionAsync(id, ct);
        if (empresaId is null)
        {
            return NotFound();
        }
        await Acceso.ExigirAsync(empresaId.Value, ct);
        return RespuestaPdf.Para(this, await _consulta.PdfAsync(id, documento, ct));
    }

    /// <summary>
    /// Pide al portal la revisión del Buzón Tributario de la empresa enseguida, sin esperar el ciclo.
    /// </summary>
    public async Task<IActionResult> OnPostRevisarAsync(int empresaId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        var resultado = await _intentos.SolicitarAsync(empresaId, TipoDocumentoPortalSat.BuzonTributario, ct);
        TempData["Aviso"] = resultado.Mensaje;
        return VolverALaMismaVista(empresaId);
    }

    /// <summary>
    /// Revisa el portal en todas las empresas del usuario de una vez: la extracción del Buzón Tributario de cada una.
    /// </summary>
    public async Task<IActionResult> OnPostRevisarTodasAsync(CancellationToken ct)
    {
        var empresas = await Acceso.SoloEmpresasAsync(ct);
        // Only an empty list stops here; a null result goes on to the request as is.
        if (empresas is { Count: 0 })
        {
            TempData["Aviso"] = "No tienes empresas asignadas.";
            // Filtrado=true in the redirect keeps a null company from being replaced by the user's
            // default on the next GET.
            return VolverALaMismaVista(EmpresaId);
        }

        var resultado = await _intentos.SolicitarTodasAsync(
            TipoDocumentoPortalSat.BuzonTributario, ct, null, null, null, empresas);
        TempData["Aviso"] = resultado.Mensaje;
        return VolverALaMismaVista(EmpresaId);
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var visibles = await Acceso.EmpresasVisiblesAsync(ct);
        // Companies are listed by RFC.
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();

        var empresaId = await ResolverEmpresaAsync(ct);
        if (empresaId is null)
        {
            return;
        }

        // Only id, RFC, business name and active flag are read; the other members of this Empresa
        // stay unset.
        Empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial, Activa = e.Activa })
            .FirstOrDefaultAsync(ct);
        if (Empresa is null)
        {
            return;
        }

        // Written back so the page and its redirects carry the resolved company, even when it came
        // from the user's default.
        EmpresaId = Empresa.Id;
        var hoy = HoyMexico;
        // Missing bounds default to the six months ending today, in Mexico's calendar. Dates sent
        // in the request are kept.
        Desde ??= hoy.AddMonths(-6);
        Hasta ??= hoy;

        FiltrosResumen = new FiltrosResumenModel(
        [
            new ChipFiltro($"Empresa: {Empresa.Rfc}", null)
        ], "dx-filtros", 0, false, "/BuzonTributario");

        UltimaRevision = await _consulta.UltimaRevisionAsync(Empresa.Id, ct);
        PorAbrirNotificaciones = await _consulta.PorAbrirAsync(Empresa.Id, ct);
        Notificados = await _consulta.NotificadosAsync(Empresa.Id, Desde.Value, Hasta.Value, ct);
        // Requests take only the start date; no upper bound is passed.
        Solicitudes = await _consulta.SolicitudesAsync(Empresa.Id, Desde.Value, ct);
        Comunicados = await _consulta.ComunicadosAsync(Empresa.Id, Desde.Value, Hasta.Value, ct);
    }

    /// <summary>
    /// La empresa pedida se exige al usuario; sin empresa en la petición vale
    /// la predeterminada del usuario, salvo que la vista ya venga filtrada.
    /// </summary>
    private async Task<int?> ResolverEmpresaAsync(CancellationToken ct)
    {
        // An explicit company always wins and must belong to the user. A filtered view with no
        // company shows nothing instead of falling back to the default.
        if (EmpresaId is { } pedida)
        {
            await Acceso.ExigirAsync(pedida, ct);
            return pedida;
        }
        if (Filtrado)
        {
            return null;
        }
        var ids = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), Array.Empty<int>(), false, ct);
        // Zero counts as no company. An empty list also yields zero, so both cases end in null.
        var primera = ids.FirstOrDefault(i => i != 0);
        return primera != 0 ? primera : null;
    }

    /// <summary>Regresa a la misma vista, con la empresa y el periodo filtrados.</summary>
    private IActionResult VolverALaMismaVista(int? empresaId) =>
        RedirectToPage(new { Filtrado = true, EmpresaId = empresaId, Desde, Hasta });

    /// <summary>Notificaciones por abrir: vencen tres días hábiles después del aviso o, sin ese dato, de la última vez que se vieron.</summary>
    public static DateOnly VenceDe(NotificacionPorAbrirBuzon n) =>
        DiasHabiles.Sumar(n.FechaAviso ?? DateOnly.FromDateTime(HoraMexico.DesdeUtc(n.VistaUltimaVezUtc)),
            3);

    /// <summary>
    /// Mexico's calendar date from the injected clock, used for the default period and the overdue
    /// check.
    /// </summary>
    private DateOnly HoyMexico => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>Estado de la última revisión del buzón; nada si no falló ni quedó completa, o si el SAT pidió firmar.</summary>
    public static string? EstadoRevision(UltimaRevisionBuzon r)
    {
        // A failure is reported even when the SAT asked to sign. A success with a sign request, or
        // any other state, gives null.
        if (r.Estado == EstadoIntentoPortalSat.Fallido)
        {
            return "falló: " + r.Mensaje;
        }
        return r.Estado == EstadoIntentoPortalSat.Exitoso && !r.PidioFirmar
            ? (string.IsNullOrWhiteSpace(r.Mensaje) ? "completa" : "con avisos: " + r.Mensaje)
            : null;
    }

    /// <summary>
    /// "El SAT pidió firmar en 09/06/2026 09:06:16; revisa el portal", la fecha tal como el SAT la escribe.
    /// </summary>
    public string ResumenPidioFirmar(string? mensaje)
    {
        if (string.IsNullOrEmpty(mensaje))
        {
            return "";
        }
        const string Pista = "El SAT pidió firmar en ";
        var i = mensaje.IndexOf(Pista, StringComparison.Ordinal);
        if (i < 0)
        {
            return "";
        }
        // Takes the text after the marker up to the first ';'. With no ';', or one right at the
        // start, the whole rest is used: "...firmar en X; revisa" gives "X".
        var resto = mensaje[(i + Pista.Length)..];
        var fin = resto.IndexOf(';');
        var fecha = fin > 0 ? resto[..fin] : resto;
        return $"el SAT pidió firmar en {fecha}; revisa el portal";
    }

    /// <summary>"Hay {n} por abrir; revísalas en el portal": n es lo que el SAT nos cuenta, no lo que encontramos.</summary>
    public static string TextoPorAbrir(string acto)
    {
        // Only digits at the very start count. A number too big for int fails TryParse and falls
        // back to the generic text.
        var m = Regex.Match(acto, @"^(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n)
            ? $"Hay {n} por abrir; revísalas en el portal"
            : "Hay notificaciones por abrir; revísalas en el portal";
    }

    /// <summary>
    /// A due date equal to today is not yet overdue.
    /// </summary>
    public bool EstaVencida(DateOnly vence) => vence < HoyMexico;

    /// <summary>
    /// Del recibo a la lista de CFDI de la empresa en el día de emisión. Sin CFDI o sin fecha de emisión no hay
    /// ancla fiable y no sale liga.
    /// </summary>
    public static string? HrefHistorial(int empresaId, SolicitudVista s)
    {
        if (s.CfdiId is null || s.FechaCfdi is not { } fecha)
        {
            return null;
        }
        // Invariant culture keeps the yyyy-MM-dd query value independent of the server culture.
        // The same day is used for both bounds.
        var dia = fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return $"/Cfdis/Index?Filtrado=true&EmpresaIds={empresaId}&Desde={dia}&Hasta={dia}";
    }
}
