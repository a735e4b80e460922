using DescargaXML.Core.Acceso;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Web.Pages.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.ContabilidadElectronica;

/// <summary>
/// Detalle de la contabilidad electrónica de una empresa en un periodo: los envíos con sus acuses, que se
/// descargan por su identificador.
/// </summary>
[Authorize]
public class DetalleModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ServicioContabilidadElectronica _servicio;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly TimeProvider _reloj;
    private AccesoEmpresas? _acceso;

    public string Titulo { get; private set; } = "";
    public IReadOnlyList<EnvioDetalleContabilidad> Envios { get; private set; } = Array.Empty<EnvioDetalleContabilidad>();

    public DetalleModel(AppDbContext db, ServicioContabilidadElectronica servicio,
        ServicioIntentosPortalSat intentos, TimeProvider reloj)
    {
        _db = db;
        _servicio = servicio;
        _intentos = intentos;
        _reloj = reloj;
    }

    /// <summary>Control de acceso por empresa del usuario logueado.</summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    // Aviso mostrado tras un Pedir al Portal (TempData). Lo lee la vista.
    public string? Aviso { get; private set; }

    // Identificadores para el formulario de Pedir al Portal y los títulos del detalle.
    public int EmpresaId { get; private set; }
    public int Ejercicio { get; private set; }
    public int Periodo { get; private set; }

    /// <summary>
    /// The culture is fixed so month names come out in Spanish whatever the server culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EsMx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Etiqueta del periodo para los títulos: "Junio 2024" o "Ajuste 2024" (periodo 13).</summary>
    public static string NombrePeriodo(int ejercicio, int periodo) =>
        periodo == 13 ? $"Ajuste {ejercicio}" : $"{EsMx.DateTimeFormat.GetMonthName(periodo)} {ejercicio}";

    /// <summary>
    /// Carga el detalle del envío (empresa, ejercicio, periodo). Valida que el ejercicio y el periodo
    /// sean razonables y exige acceso a la empresa (404 si no existe o no le corresponde).
    /// </summary>
    public async Task<IActionResult> OnGetAsync(int empresaId, int ejercicio, int periodo, CancellationToken ct)
    {
        // Period 13 is the adjustment and 1 to 12 are months. Any other period, or a year outside
        // 2000 to 2100, returns 404 before anything is loaded.
        if (ejercicio < 2000 || ejercicio > 2100 || periodo < 1 || periodo > 13) return NotFound();

        await Acceso.ExigirAsync(empresaId, ct);
        var razon = await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.RazonSocial)
            .FirstOrDefaultAsync(ct);
        // A null name means no company has this id.
        if (razon is null) return NotFound();

        EmpresaId = empresaId;
        Ejercicio = ejercicio;
        Periodo = periodo;
        // Reading TempData uses up the value, so the notice left by Revisar shows once after its
        // redirect.
        Aviso = TempData["Aviso"] as string;

        Envios = await _servicio.DetalleAsync(empresaId, ejercicio, periodo, ct);

        Titulo = $"{razon} · Contabilidad electrónica · {NombrePeriodo(ejercicio, periodo)}";

        return Page();
    }

    /// <summary>
    /// Descarga el acuse PDF de un envío, tras exigir acceso a la empresa a la que pertenece.
    /// </summary>
    public async Task<IActionResult> OnGetAcuseAsync(int id, CancellationToken ct)
    {
        // The company comes from the acuse id and not from the request, so access is checked
        // against the company the acuse belongs to. Null means there is no such acuse.
        var empresaId = await _servicio.EmpresaIdDeAcuseAsync(id, ct);
        if (empresaId is not int empresa) return NotFound();
        await Acceso.ExigirAsync(empresa, ct);
        return RespuestaPdf.Para(this, await _servicio.ObtenerAcuseAsync(id, ct));
    }

    /// <summary>
    /// Revisar el SAT: pide al portal la contabilidad electrónica del ejercicio del envío, salvo que el
    /// periodo esté marcado como no evaluado. El aviso del resultado aparece en esta misma página.
    /// </summary>
    public async Task<IActionResult> OnPostRevisarAsync(int empresaId, int ejercicio, int periodo,
        CancellationToken ct)
    {
        if (ejercicio < 2000 || ejercicio > 2100) return NotFound();
        if (periodo < 1 || periodo > 13) return NotFound();
        await Acceso.ExigirAsync(empresaId, ct);

        // Empresa con la contabilidad electrónica marcada como no evaluada: no se le pide.
        var exclusiones = await ExclusionesContabilidad.DeAsync(_db, new[] { empresaId }, ejercicio, ejercicio, ct);
        if (ExclusionesContabilidad.Aplicable(exclusiones, empresaId, ejercicio, periodo) is not null)
        {
            TempData["Aviso"] = "Este periodo tiene la contabilidad electrónica marcada como no evaluada; no se consultó el portal.";
            return RedirectToPage(new { empresaId, ejercicio, periodo });
        }

        // The portal is asked for the whole year, with month and the other filters passed as null.
        // The period only affects the exclusion check and where the redirect goes.
        var res = await _intentos.SolicitarAsync(
            empresaId, TipoDocumentoPortalSat.ContabilidadElectronica, ct,
            ejercicio, null, null, null, OrigenLote.Manual);
        TempData["Aviso"] = res.Mensaje;
        // The redirect keeps company, year and period, so the notice appears on this same detail
        // page.
        return RedirectToPage(new { empresaId, ejercicio, periodo });
    }
}
