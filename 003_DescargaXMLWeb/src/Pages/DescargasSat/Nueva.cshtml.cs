using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Retenciones;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.DescargasSat;

/// <summary>
/// Captura una solicitud manual de descarga al SAT: la empresa (o todas),
/// el rango de fechas, el servicio y el contenido a descargar.
/// </summary>
public partial class NuevaModel(AppDbContext db, SolicitanteDescarga solicitante,
    TimeProvider reloj, SolicitanteRetenciones? solicitanteRetenciones = null,
    IBackgroundJobClient? jobs = null) : PageModel
{
    /// <summary>Valor de EmpresaId que significa "todas mis empresas".</summary>
    public const int TodasLasEmpresas = -1;

    /// <summary>Una opcion del selector de empresa, con su etiqueta.</summary>
    public sealed record OpcionEmpresa(int Id, string Etiqueta, string Busqueda);

    private readonly AppDbContext _db = db;
    private readonly SolicitanteDescarga _solicitante = solicitante;
    private readonly SolicitanteRetenciones? _solicitanteRetenciones = solicitanteRetenciones;
    private readonly TimeProvider _reloj = reloj;
    private readonly IBackgroundJobClient? _jobs = jobs;
    private AccesoEmpresas? _acceso;

    /// <summary>
    /// Built on first use and then reused for the rest of the request.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??=
        new AccesoEmpresas(_db, UsuarioActual.Id(User));

    [BindProperty]
    [Required(ErrorMessage = "Selecciona una empresa.")]
    public int EmpresaId { get; set; }

    [BindProperty]
    [Required(ErrorMessage = "La fecha de inicio es obligatoria.")]
    public DateTime Desde { get; set; } = DateTime.Today.AddDays(-1);

    [BindProperty]
    [Required(ErrorMessage = "La fecha de fin es obligatoria.")]
    public DateTime Hasta { get; set; } = DateTime.Today;

    /// <summary>Servicio a pedir: CFDI o retenciones.</summary>
    [BindProperty]
    public ServicioDescarga Servicio { get; set; }

    /// <summary>Lo que se descarga: el XML completo o solo los datos.</summary>
    [BindProperty]
    public ContenidoDescarga Contenido { get; set; }

    /// <summary>Las empresas del usuario, ya resueltas, para elegir en la vista.</summary>
    public IReadOnlyList<OpcionEmpresa> Empresas { get; private set; } = [];

    public async Task OnGetAsync(int? empresaId, CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);

        // Los enlaces "Descargar" de los reportes pasan la empresa en la URL y
        // traen ya cargado el rango desde el 1 de enero del año anterior hasta
        // hoy (hora de Mexico). Sin empresa, se propone la predeterminada.
        if (empresaId is { } pedida)
        {
            // The company from the URL is checked before it is put into the form.
            await Acceso.ExigirAsync(pedida, ct);
            var hoy = _reloj.GetUtcNow();
            // "Today" is taken in Mexico time, not server time, so the proposed range matches the
            // user's calendar date near midnight.
            var ahora = HoraMexico.DesdeUtc(hoy.UtcDateTime);
            var fecha = ahora.Date;
            EmpresaId = pedida;
            // Example: any day in year Y gives a range from January 1 of Y-1 through that day.
            Desde = new DateTime(fecha.Year - 1, 1, 1);
            Hasta = fecha;
        }
        else
        {
            var pred = await new ServicioEmpresaPredeterminada(_db)
                .ObtenerAsync(UsuarioActual.Id(User), ct);
            // With no default company this is 0, and POST refuses it until one is chosen.
            EmpresaId = pred?.Id ?? 0;
        }
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // The list is reloaded on POST because every Page() return renders the selector again.
        await CargarEmpresasAsync(ct);

        // Zero means no company was chosen, which is what GET leaves when the user has no default.
        // Anything below -1 is rejected too, so only -1 or a positive id gets past here.
        if (EmpresaId == 0 || EmpresaId < TodasLasEmpresas)
            ModelState.AddModelError(nameof(EmpresaId), "Elige una empresa.");

        if (!ModelState.IsValid) return Page();

        // -1 pide TODAS las visibles para el que esta en pantalla.
        var todas = EmpresaId == TodasLasEmpresas;
        // The "all" choice skips the per-company check. The access check runs before the dates are
        // compared, so an inaccessible company is refused before any date error is shown.
        if (!todas)
            await Acceso.ExigirAsync(EmpresaId, ct);

        if (Desde > Hasta)
        {
            ModelState.AddModelError(string.Empty, "La fecha de inicio no puede ser posterior a la de fin.");
            return Page();
        }

        // Any value other than Retenciones falls back to CFDI.
        var servicio = Servicio == ServicioDescarga.Retenciones
            ? ServicioSolicitudManual.Retenciones
            : ServicioSolicitudManual.Cfdi;

        // Metadata pide el descargable mas liviano del SAT: sin el contenido
        // del CFDI.
        var modalidad = Contenido == ContenidoDescarga.Metadatos
            ? ModalidadSolicitud.Metadata
            : ModalidadSolicitud.Cfdi;
        if (todas)
        {
            TempData["Aviso"] = await PedirTodasAsync(servicio, modalidad, ct);
            return RedirectToPage(nameof(Index), new { Filtrado = true });
        }

        var aviso = await new SolicitudManualServicio(_db, _solicitante, _solicitanteRetenciones)
            .SolicitarAsync(EmpresaId, Desde, Hasta, servicio, modalidad, ct);

        TempData["Aviso"] = aviso;
        return RedirectToPage(nameof(Index), new { EmpresaId });
    }

    private static string AvisoTodas(int pedidas,
        IReadOnlyList<ElegibilidadSolicitudManual.Omitida> omitidas)
    {
        var partes = new List<string>();
        partes.Add(pedidas switch
        {
            0 => "No se pidió ninguna descarga.",
            1 => "Se pidió 1 empresa.",
            _ => $"Se pidieron {pedidas} empresas.",
        });
        if (omitidas.Count > 0)
        {
            // Example: a reason "Sin certificado." reads "(sin certificado)", while "SAT ..."
            // keeps its capital.
            partes.Add("Omitidas: " + string.Join(", ",
                omitidas.Select(o => o.Nombre + " (" +
                    PrimeraMinuscula(o.Motivo.TrimEnd('.')) + ")")) + ".");
        }
        return string.Join(" ", partes);
    }

    /// <summary>
    /// Pone en minuscula la primera letra de un texto escrito como frase, para
    /// que se lea bien dentro de un parentesis. Las siglas (dos mayusculas
    /// seguidas) se dejan como estan.
    /// </summary>
    internal static string PrimeraMinuscula(string texto) =>
        texto is [var primera, var segunda, ..] && char.IsUpper(primera) && !char.IsUpper(segunda)
            ? char.ToLowerInvariant(primera) + texto[1..]
            : texto;

    private async Task CargarEmpresasAsync(CancellationToken ct)
    {
        var visibles = await Acceso.EmpresasVisiblesAsync(ct, false);

        // Sorted by company name ignoring case, using the current culture's rules.
        var ordenadas = visibles.OrderBy(e => e.RazonSocial, StringComparer.CurrentCultureIgnoreCase).ToList();
        Empresas = ordenadas
            .Select(e => new OpcionEmpresa(e.Id, EtiquetaEmpresa.Nombre(e), $"{e.Rfc} {e.RazonSocial}"))
            .ToList();
    }
}
