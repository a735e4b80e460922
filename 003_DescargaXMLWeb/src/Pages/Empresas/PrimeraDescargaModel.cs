/*
 * Razor page model that lets an administrator schedule, skip, resume or retry a company's first
 * portal download. Every handler first calls Acceso.ExigirAsync with the route id and only then
 * reads or changes data. GET loads the company through CargarAsync, preselects every document type
 * and both years, and builds the Resumen preview. POST handlers either redirect, back to
 * /DescargasSat/Nueva when Alta is set or to this page with a TempData notice, or reload through
 * VolverAsync so the form shows its errors. CargarAsync must run before CalcularResumen because
 * the preview reads Hoy, which CargarAsync sets.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// Qué se baja del portal y en qué años. Solo el que administra ve esta página.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class PrimeraDescargaModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ServicioPrimeraDescarga _servicio;
    private readonly TimeProvider _reloj;

    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Built on first use instead of in the constructor because it needs the current user's id from
    /// User; later calls in the same request reuse it.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// Order of the nine offered types; GET preselects all of them, so a type missing here is never
    /// checked by default.
    /// </summary>
    public IReadOnlyList<TipoDocumentoPortalSat> TodosLosDocumentos { get; } =
    [
        TipoDocumentoPortalSat.Constancia,
        TipoDocumentoPortalSat.Opinion,
        TipoDocumentoPortalSat.OpinionImss,
        TipoDocumentoPortalSat.BuzonTributario,
        TipoDocumentoPortalSat.ContabilidadElectronica,
        TipoDocumentoPortalSat.DeclaracionAnual,
        TipoDocumentoPortalSat.VisorSat,
        TipoDocumentoPortalSat.DeclaracionMensual,
        TipoDocumentoPortalSat.Diot,
    ];

    /// <summary>
    /// Filled from the posted form only; GET sets it itself.
    /// </summary>
    [BindProperty]
    public List<TipoDocumentoPortalSat> Tipos { get; set; } = new();

    public string Rfc { get; private set; } = "";

    public string RazonSocial { get; private set; } = "";

    public IReadOnlyList<RenglonPlan> Resumen { get; private set; } = Array.Empty<RenglonPlan>();

    public PrimeraDescargaModel(AppDbContext db, ServicioPrimeraDescarga servicio, TimeProvider reloj)
    {
        _db = db;
        _servicio = servicio;
        _reloj = reloj;
    }

    /// <summary>
    /// Viene del asistente de alta: al programar o al omitir se vuelve a él y no a esta página.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool Alta { get; set; }

    [BindProperty]
    public bool IncluirAnioActual { get; set; }

    [BindProperty]
    public bool IncluirAnioAnterior { get; set; }

    public int EmpresaId { get; private set; }

    public bool EfirmaCompleta { get; private set; }

    public DateOnly Hoy { get; private set; }

    public int AnioHoy => Hoy.Year;

    /// <summary>
    /// For example, when Hoy falls in year N this gives N - 1.
    /// </summary>
    public int UltimoEjercicioDeclarable => Hoy.Year - 1;

    public AvancePrimeraDescarga? Avance { get; private set; }

    public bool MostrarFormulario { get; private set; }

    public string? Aviso { get; private set; }

    /// <summary>
    /// Gives "true" or null so that redirects add alta=true only when Alta is set; a null route
    /// value leaves the parameter out of the URL.
    /// </summary>
    public string? RutaAlta => Alta ? "true" : null;

    public async Task<IActionResult> OnGetAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);

        // Reads the notice left by the previous POST handler before the redirect.
        Aviso = TempData["Aviso"] as string;
        var cargado = await CargarAsync(id, ct);
        if (!cargado)
            return NotFound();

        // The first visit starts with everything selected, so the preview shows the full plan.
        Tipos = TodosLosDocumentos.ToList();
        IncluirAnioActual = true;
        IncluirAnioAnterior = true;

        CalcularResumen();
        return Page();
    }

    public async Task<IActionResult> OnPostProgramarAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);

        if (Tipos.Count == 0)
        {
            ModelState.AddModelError(nameof(Tipos), "Elige al menos un documento.");
        }
        else if (!IncluirAnioActual && !IncluirAnioAnterior && Tipos.Any(PrimeraDescargaTexto.DependeDelAnio))
        {
            ModelState.AddModelError(
                nameof(IncluirAnioActual),
                "Elige al menos un año para los documentos que dependen del año.");
        }

        // VolverAsync reloads the company fields, which are not posted back, and rebuilds the
        // preview from the posted selection.
        if (!ModelState.IsValid)
            return await VolverAsync(id, ct);

        var resultado = await _servicio.ProgramarAsync(id, Tipos, IncluirAnioActual, IncluirAnioAnterior, UsuarioActual.Id(User), ct);

        // A refusal from the service is shown as a page-wide error with its message, and the form
        // stays on screen.
        if (!resultado.Encolado)
        {
            ModelState.AddModelError(string.Empty, resultado.Mensaje);
            return await VolverAsync(id, ct);
        }

        if (Alta)
            return RedirectToPage("/DescargasSat/Nueva", new { empresaId = id });

        // TempData survives the redirect and becomes Aviso on the next GET.
        TempData["Aviso"] = resultado.Mensaje;
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostOmitirAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);

        // Skipping schedules nothing; it only moves on.
        return Alta
            ? RedirectToPage("/DescargasSat/Nueva", new { empresaId = id })
            : RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostReanudarAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);

        await _servicio.ReanudarAsync(id, ct);
        TempData["Aviso"] = "Primera descarga reanudada: los documentos pausados y los que fallaron se reprograman para el día siguiente.";
        // Keeps the wizard flag so the page reached after the redirect still returns to the
        // wizard.
        return RedirectToPage(new { id, alta = RutaAlta });
    }

    public async Task<IActionResult> OnPostReintentarAsync(int id, int renglonId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);

        // El renglón tiene que ser de la empresa a la que se tiene acceso.
        var existe = await _db.PrimerasDescargasPortal.AnyAsync(r => r.Id == renglonId && r.EmpresaId == id, ct);
        // A row of another company answers 404 rather than being retried.
        if (!existe)
            return NotFound();

        await _servicio.ReintentarAsync(renglonId, ct);
        TempData["Aviso"] = "Documento reprogramado para el día siguiente.";
        return RedirectToPage(new { id, alta = RutaAlta });
    }

    private async Task<IActionResult> VolverAsync(int id, CancellationToken ct)
    {
        var cargado = await CargarAsync(id, ct);
        if (!cargado)
            return NotFound();
        CalcularResumen();
        return Page();
    }

    private void CalcularResumen()
    {
        Resumen = RepartoPrimeraDescarga.Calcular(Tipos, IncluirAnioActual, IncluirAnioAnterior, Hoy, 3);
    }

    /// <summary>
    /// Devuelve false cuando la empresa ya no existe, para que el que la pidió pueda contestar 404.
    /// </summary>
    private async Task<bool> CargarAsync(int id, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == id)
            .Select(e => new
            {
                e.Id,
                e.Rfc,
                e.RazonSocial,
                Cer = e.CertificadoCer != null,
                Key = e.LlavePrivadaKey != null,
                Pwd = e.PasswordLlaveCifrada != null,
            })
            .FirstOrDefaultAsync(ct);

        if (empresa is null)
            return false;

        EmpresaId = empresa.Id;
        Rfc = empresa.Rfc;
        RazonSocial = empresa.RazonSocial;
        // The query projects three null checks, so it returns booleans instead of the certificate,
        // key and password columns; all three must be stored.
        EfirmaCompleta = empresa.Cer && empresa.Key && empresa.Pwd;
        Hoy = _servicio.Hoy;

        var plan = await _servicio.PlanAsync(id, ct);
        // Avance stays null when the company has no plan yet.
        Avance = plan is null ? null : ArmarAvance(plan.Renglones);
        // With no plan, plan?.Vivo is null, which is not true, so the form shows as long as the
        // e.firma is complete; a live plan hides it.
        MostrarFormulario = EfirmaCompleta && plan?.Vivo != true;
        return true;
    }

    private AvancePrimeraDescarga? ArmarAvance(IReadOnlyList<PrimeraDescargaPortal> renglones) =>
        AvancePrimeraDescarga.Desde(EmpresaId, Alta, renglones, Hoy);

}
