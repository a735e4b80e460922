/*
 * Backs an administrator page that reviews and recovers the PDFs a company is missing from the
 * store. Every handler first calls Acceso.ExigirAsync for the company id, then either loads the
 * summary through CargarAsync or acts through RecuperacionPdf or ServicioPrimeraDescarga.
 * Validation errors are kept in ModelState and the page is re-rendered. Successful actions put a
 * message in TempData and redirect, and the next GET moves that message into Aviso.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>Una fila del resumen: documento, ejercicio y cuántos PDF faltan, se pueden recuperar o no.</summary>
public sealed record FilaRecuperacion(string Documento, string Anio, int Faltantes, int Recuperables, int NoRecuperables);

/// <summary>
/// Recuperación de los PDF que faltan en el almacén para una empresa: revisar, programar las
/// solicitudes, reanudar la descarga o reintentar un renglón.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class RecuperarPdfModel(AppDbContext db, RecuperacionPdf recuperacion,
    ServicioPrimeraDescarga servicio) : PageModel
{
    private readonly AppDbContext _db = db;
    private readonly RecuperacionPdf _recuperacion = recuperacion;
    private readonly ServicioPrimeraDescarga _servicio = servicio;
    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Built on first use for the current user's id and reused for the rest of the request, so
    /// several handler steps share one instance.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    public string Rfc { get; private set; } = "";
    public string RazonSocial { get; private set; } = "";
    /// <summary>Filas del resumen por documento y ejercicio.</summary>
    public IReadOnlyList<FilaRecuperacion> Filas { get; private set; } = [];

    public const string SinEfirmaTexto = "Esta empresa no tiene la e.firma completa (.cer, .key " +
        "y contraseña), así que no se pueden volver a pedir sus PDF.";

    public int EmpresaId { get; private set; }
    public RevisionRecuperacion? Revision { get; private set; }
    /// <summary>Avance del plan de primera descarga, si lo hay.</summary>
    public AvancePrimeraDescarga? Avance { get; private set; }
    /// <summary>Mensaje del intento previo (TempData), si lo hay.</summary>
    public string? Aviso { get; private set; }
    /// <summary>El botón de programar solo aparece si hay algo que programar.</summary>
    public bool MostrarBoton => Revision?.PuedeProgramar == true;
    /// <summary>El botón Marcar solo aparece cuando hay caducadas que marcar.</summary>
    public bool MostrarMarcar => Revision?.PuedeMarcar == true;

    public const string PlanVivoTexto = "Ya hay una descarga en curso para esta empresa. Espera a que termine antes de volver a pedir los PDF.";

    public async Task<IActionResult> OnGetAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        // Picks up the message a previous POST stored before redirecting; reading it through
        // TempData marks it for removal, so it shows once.
        Aviso = TempData["Aviso"] as string;
        return await CargarAsync(id, ct) ? Page() : NotFound();
    }

    public async Task<IActionResult> OnPostProgramarAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        // The review is recomputed at post time instead of trusting what the page showed, so a
        // plan started or PDFs stored since the GET are taken into account.
        var r = await _recuperacion.RevisarAsync(id, ct);
        if (r.PlanVivo)
        {
            ModelState.AddModelError(string.Empty, PlanVivoTexto);
            return await VolverAsync(id, ct);
        }
        // The e.firma is required only when something is recoverable; with Recuperables at 0 a
        // company without it still reaches the marking path.
        if (r.Recuperables > 0 && !r.EfirmaCompleta)
        {
            ModelState.AddModelError(string.Empty, SinEfirmaTexto);
            return await VolverAsync(id, ct);
        }
        // When there is nothing to schedule and nothing to mark, no call to ProgramarAsync is made
        // and the user just gets an informational redirect.
        if (!r.PuedeProgramar && !r.PuedeMarcar)
        {
            TempData["Aviso"] = "Todos los PDF de esta empresa están en el almacén.";
            return RedirectToPage(new { id });
        }

        var res = await _recuperacion.ProgramarAsync(id, UsuarioActual.Id(User), ct);
        TempData["Aviso"] = res.Mensaje;
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostReanudarAsync(int id, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        await _servicio.ReanudarAsync(id, ct);
        TempData["Aviso"] = "Descarga reanudada: los documentos pausados y los que fallaron " +
                            "se reprograman para el día siguiente.";
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostReintentarAsync(int id, int renglonId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        // The access check covers the company, not the row, so this query confirms renglonId
        // belongs to company id; a row from another company yields 404 and is never retried.
        bool existe = await _db.PrimerasDescargasPortal.AnyAsync(r => r.Id == renglonId && r.EmpresaId == id, ct);
        if (!existe) return NotFound();
        await _servicio.ReintentarAsync(renglonId, ct);
        TempData["Aviso"] = "Documento reprogramado para el día siguiente.";
        return RedirectToPage(new { id });
    }

    private async Task<IActionResult> VolverAsync(int id, CancellationToken ct)
    {
        // El aviso vive en ModelState, por eso se vuelve a pintar la página en vez de redirigir.
        return await CargarAsync(id, ct) ? Page() : NotFound();
    }

    /// <summary>
    /// Returns false when the company does not exist so each caller can answer NotFound; otherwise
    /// it fills every property the page renders.
    /// </summary>
    private async Task<bool> CargarAsync(int id, CancellationToken ct)
    {
        // Reads only the three columns needed, without change tracking.
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .FirstOrDefaultAsync(ct);
        if (empresa is null) return false;

        EmpresaId = empresa.Id;
        Rfc = empresa.Rfc;
        RazonSocial = empresa.RazonSocial;
        Revision = await _recuperacion.RevisarAsync(id, ct);
        // One "today" value feeds both the year text of each row and the progress figures, so both
        // are computed from the same date.
        var hoy = _servicio.Hoy;
        Filas = Revision.Grupos.Select(g => new FilaRecuperacion(
                PrimeraDescargaTexto.Documento(g.Tipo),
                PrimeraDescargaTexto.Anio(g.Tipo, g.Ejercicio, null, g.PeriodoDesde, g.PeriodoHasta, hoy.Year),
                g.Faltantes, g.Recuperables, g.NoRecuperables))
            .ToList();
        var plan = await _servicio.PlanAsync(id, ct);
        // Avance stays null when the company has no first-download plan, so the progress section
        // has nothing to show.
        Avance = plan is null ? null : AvancePrimeraDescarga.Desde(id, false, plan.Renglones, hoy);
        return true;
    }
}
