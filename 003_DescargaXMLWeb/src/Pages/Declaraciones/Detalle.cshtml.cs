using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Web.Pages.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Declaraciones;

/// <summary>
/// Detalle de una celda de declaraciones y la solicitud de su declaración al portal del SAT.
/// </summary>
public class DetalleModel(
    ServicioDeclaraciones servicio,
    ServicioIntentosPortalSat intentos,
    TimeProvider reloj,
    AppDbContext db) : PageModel
{
    /// <summary>Cultura fija en español de México, para nombrar meses sin depender del idioma del sistema.</summary>
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    private readonly ServicioDeclaraciones _servicio = servicio;
    private readonly ServicioIntentosPortalSat _intentos = intentos;
    private readonly TimeProvider _reloj = reloj;
    private readonly AppDbContext _db = db;

    /// <summary>Se crea al primer uso.</summary>
    private AccesoEmpresas _acceso = null!;

    public string Titulo { get; private set; } = "";

    /// <summary>
    /// La familia de la celda, que el formulario de revisión sube como campo oculto.
    /// </summary>
    [BindProperty]
    public FamiliaDeclaracion Familia { get; set; } = FamiliaDeclaracion.Mensual;

    /// <summary>
    /// This is built on first use because User belongs to the request and is not available in the
    /// constructor.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>Aviso de un POST como éste: tras pedir al SAT se redirige para que recargar no repita el intento.</summary>
    public string? Aviso { get; private set; }

    public DetalleCelda? Celda { get; private set; }

    public static string NombreFamilia(FamiliaDeclaracion f) => f switch
    {
        FamiliaDeclaracion.Mensual => "Mensual",
        FamiliaDeclaracion.Diot => "DIOT",
        _ => "Anual",
    };

    /// <summary>"enero 2025", o "Ejercicio 2024" tratándose del anual o de un periodo que no es mes.</summary>
    public static string NombrePeriodo(FamiliaDeclaracion familia, int ejercicio, int periodo)
        => familia == FamiliaDeclaracion.Anual || periodo is < 1 or > 12
            ? $"Ejercicio {ejercicio}"
            : $"{EsMx.DateTimeFormat.GetMonthName(periodo)} {ejercicio}";

    public async Task<IActionResult> OnGetAsync(
        int empresaId,
        FamiliaDeclaracion familia,
        int ejercicio,
        int periodo,
        CancellationToken ct)
    {
        if (!Enum.IsDefined(familia) || ejercicio is < 2000 or > 2100)
        {
            return NotFound();
        }
        if (familia != FamiliaDeclaracion.Anual && periodo is < 1 or > 12)
        {
            return NotFound(); // fuera del anual, el periodo es un mes
        }

        // El acceso a la empresa se exige antes de leer la celda.
        await Acceso.ExigirAsync(empresaId, ct);
        var celda = await _servicio.DetalleAsync(empresaId, familia, ejercicio, periodo, ct);
        if (celda is null)
        {
            return NotFound();
        }

        // Reading TempData consumes the notice, so it shows only once after the redirect.
        Aviso = TempData["Aviso"] as string;
        Celda = celda;
        Titulo = $"{celda.RazonSocial} · {NombreFamilia(familia)} · {NombrePeriodo(familia, ejercicio, periodo)}";
        return Page();
    }

    /// <summary>
    /// Pide al portal del SAT la declaración de la celda, si su periodo ya venció, y
    /// vuelve al detalle con el aviso del resultado.
    /// </summary>
    public async Task<IActionResult> OnPostRevisarAsync(
        int empresaId,
        int ejercicio,
        int periodo,
        CancellationToken ct)
    {
        // La familia del POST la aporta Familia (campo oculto).
        if (!Enum.IsDefined(Familia))
        {
            return NotFound();
        }
        if (ejercicio is < 2000 or > 2100)
        {
            return NotFound();
        }

        // Access is enforced before the annual branch, so both paths are covered.
        await Acceso.ExigirAsync(empresaId, ct);

        if (Familia == FamiliaDeclaracion.Anual)
        {
            return await RevisarAnualAsync(empresaId, ejercicio, periodo, ct);
        }
        if (periodo is < 1 or > 12)
        {
            return NotFound(); // fuera del anual, el periodo es un mes
        }

        bool esDiot = Familia == FamiliaDeclaracion.Diot;
        // This is built before the checks so every exit, including the ones with only a notice,
        // redirects to the same detail. A reload then repeats the GET, not the request to the SAT.
        var destino = RedirectToPage(new { empresaId, familia = Familia, ejercicio, periodo });

        // This is checked before the 2022 limit, so an early DIOT month gets the DIOT notice
        // instead of the general one.
        if (esDiot && !EvaluadorDeclaraciones.EnCoberturaDiot(ejercicio, periodo))
        {
            TempData["Aviso"] = "La nueva DIOT empieza en julio de 2025.";
            return destino;
        }
        if (ejercicio < IndexModel.PrimerEjercicioPortal)
        {
            TempData["Aviso"] = "El portal del SAT solo consulta desde 2022.";
            return destino;
        }

        // The date is taken in Mexico time, so near midnight UTC the due period matches the
        // Mexican calendar day.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));
        // A null result means no period has come due yet, so nothing may be requested. Periods are
        // compared as month counts: 2025/3 gives 24303 and a last due period of 2025/1 gives
        // 24301, so March is rejected.
        var vencidoQuedo = EvaluadorDeclaraciones.UltimoPeriodoVencido(Familia, hoy);
        // Solo se pide un periodo que ya venció.
        if (vencidoQuedo is not (var e, var p) || ejercicio * 12 + periodo > e * 12 + p)
        {
            TempData["Aviso"] = "Ese periodo todavía no vence.";
            return destino;
        }

        var tipo = esDiot ? TipoDocumentoPortalSat.Diot : TipoDocumentoPortalSat.DeclaracionMensual;
        var aviso = (await _intentos.SolicitarAsync(
                empresaId, tipo, ct, ejercicio: ejercicio, periodoDesde: periodo, periodoHasta: periodo)).Mensaje;

        TempData["Aviso"] = aviso;
        return destino;
    }

    /// <summary>
    /// Solicitud de la declaración anual: el periodo es 0 y el ejercicio debe haber vencido.
    /// </summary>
    private async Task<IActionResult> RevisarAnualAsync(
        int empresaId, int ejercicio, int periodo, CancellationToken ct)
    {
        if (periodo != 0)
        {
            return NotFound();
        }

        // The annual path reads the cell here because its Rfc is needed for the deadline. A
        // missing cell returns 404 before any request is made.
        var centro = await _servicio.DetalleAsync(empresaId, FamiliaDeclaracion.Anual, ejercicio, 0, ct);
        if (centro is null)
        {
            return NotFound();
        }

        var destino = RedirectToPage(new
        {
            empresaId,
            familia = FamiliaDeclaracion.Anual,
            ejercicio,
            periodo = 0,
        });

        if (ejercicio < IndexModel.PrimerEjercicioPortal)
        {
            TempData["Aviso"] = "El portal del SAT solo consulta desde 2022.";
            return destino;
        }

        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));
        // A null last due year becomes 0, and since every accepted ejercicio is at least 2000, no
        // annual filing can then be requested. The due year is computed with the company's Rfc.
        if (ejercicio > (EvaluadorDeclaraciones.UltimoEjercicioAnualVencido(hoy, centro.Rfc) ?? 0))
        {
            TempData["Aviso"] = $"La declaración anual {ejercicio} aún no vence";
            return destino;
        }

        var resultado = await _intentos.SolicitarAsync(
            empresaId, TipoDocumentoPortalSat.DeclaracionAnual, ct,
            ejercicio: ejercicio, periodoDesde: 0, periodoHasta: 0);

        TempData["Aviso"] = resultado.Mensaje;
        return destino;
    }

    /// <summary>
    /// El PDF de una declaración. Se verifica que la declaración exista y sea de una
    /// empresa a la que el usuario tiene acceso antes de entregarlo.
    /// </summary>
    public async Task<IActionResult> OnGetPdfAsync(int id, CancellationToken ct)
    {
        // The company comes from the stored document, not from the query. An unknown id is 404
        // before access is checked.
        var empresaId = await _servicio.EmpresaIdDeDocumentoAsync(id, ct);
        if (empresaId is null)
        {
            return NotFound();
        }
        await Acceso.ExigirAsync(empresaId.Value, ct);

        var pdf = await _servicio.ObtenerPdfAsync(id, ct);
        return RespuestaPdf.Para(this, pdf);
    }
}
