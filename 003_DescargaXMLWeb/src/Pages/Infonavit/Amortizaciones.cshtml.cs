/*
 * Serves a page that reconciles Infonavit amortization discounts for one company and one bimester,
 * and accepts uploads of the Infonavit report PDF. On GET, the page settles the period, defaulting
 * to the latest bimester whose payment deadline has already passed. It then parses the status
 * filter, resolves the company, runs the validator and loads all of that company's notices. On
 * POST, it checks access and the file, hands the bytes to the notices service and stores the
 * service's message in TempData. It then redirects back to GET with the same company and period,
 * so the message shows once.
 */
using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Infonavit;

public class AmortizacionesModel : PageModel
{
    /// <summary>El PDF del reporte: tiene renglón por trabajador, así que cabe holgado.</summary>
    public const int TamanoMaximo = 5 * 1024 * 1024;

    private readonly AppDbContext _db;
    private readonly ValidadorAmortizaciones _validador;
    private readonly ServicioAvisosInfonavit _avisos;
    private readonly TimeProvider _reloj;
    private AccesoEmpresas? _acceso;

    public AmortizacionesModel(AppDbContext db, ValidadorAmortizaciones validador,
        ServicioAvisosInfonavit avisos, TimeProvider reloj)
    {
        _db = db;
        _validador = validador;
        _avisos = avisos;
        _reloj = reloj;
    }

    /// <summary>
    /// Created on first use and reused for the rest of the request, so both handlers share one
    /// access checker for the current user.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// When true and no EmpresaId arrives, ResolverEmpresaAsync returns null instead of picking the
    /// user's default company, and the page shows no company.
    /// </summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    [BindProperty(SupportsGet = true)] public int Ejercicio { get; set; }
    [BindProperty(SupportsGet = true)] public int Bimestre { get; set; }

    /// <summary>Estatus incluidos y excluidos del filtro; vacío significa todos.</summary>
    [BindProperty(SupportsGet = true)] public string[]? Inc { get; set; }
    [BindProperty(SupportsGet = true)] public string[]? Exc { get; set; }

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public Empresa? Empresa { get; private set; }
    public string? Aviso { get; private set; }

    /// <summary>Opciones del pill de estatus, en su español.</summary>
    public static IReadOnlyList<OpcionLista> OpcionesEstatus { get; } =
        Enum.GetValues<EstatusAmortizacion>()
            .Select(e => new OpcionLista(e.ToString().ToUpperInvariant(), TextoEstatus(e), TextoEstatus(e)))
            .ToList();

    /// <summary>
    /// Starts as all statuses; OnGetAsync replaces it from Inc and Exc.
    /// </summary>
    public SeleccionLista SelEstatus { get; private set; } = SeleccionLista.Todas;

    public IReadOnlyList<RenglonAmortizacion> Renglones { get; private set; } = [];
    public IReadOnlyList<AvisoInfonavit> Avisos { get; private set; } = [];
    public int TotalRenglones { get; private set; }
    public int LecturasFallidas { get; private set; }
    public int RecibosInvalidos { get; private set; }

    /// <summary>
    /// Derives today's date from the injected clock converted with HoraMexico, not from the
    /// server's local date.
    /// </summary>
    private DateOnly HoyMexico => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// Keeps only the last four characters; an 11-character NSS becomes seven bullets plus its last
    /// four, and four or fewer characters come back unchanged.
    /// </summary>
    public static string NssOculto(string nss) =>
        nss.Length <= 4 ? nss : new string('•', nss.Length - 4) + nss[^4..];

    /// <summary>
    /// Any status without a mapped text falls back to its enum name.
    /// </summary>
    public static string TextoEstatus(EstatusAmortizacion e) => e switch
    {
        EstatusAmortizacion.Cuadra => "Cuadra",
        EstatusAmortizacion.Diferencia => "Diferencia",
        EstatusAmortizacion.DescuentoSuspendido => "Descuento con crédito suspendido",
        EstatusAmortizacion.RetencionSinDescuento => "Aviso de retención sin descuento",
        EstatusAmortizacion.SinAviso => "Descuento sin aviso",
        EstatusAmortizacion.SinAvisoPrevio => "Falta el aviso anterior",
        EstatusAmortizacion.SinValorUmi => "Falta el valor de la UMI",
        EstatusAmortizacion.RequiereOtorgamiento => "Crédito en porcentaje: falta la fecha de otorgamiento",
        EstatusAmortizacion.SinSbc => "El recibo no trae SBC",
        EstatusAmortizacion.AvisoIncompleto => "Aviso con datos incompletos",
        EstatusAmortizacion.ReembolsoSinAviso => "Reembolso de descuentos sin aviso cargado",
        _ => e.ToString()
    };

    public static string TextoClasificacion(ClasificacionAviso c) => c switch
    {
        ClasificacionAviso.Retencion => "Retención",
        ClasificacionAviso.Modificacion => "Modificación",
        ClasificacionAviso.Suspension => "Suspensión",
        _ => c.ToString()
    };

    /// <summary>El descuento del aviso, como se lee en el reporte: tipo y valor.</summary>
    public static string TextoDescuento(string? tipo, decimal? valor)
    {
        // Shows at most four decimals and drops trailing zeros, so 30.0000 becomes "30" and
        // 3.14159 becomes "3.1416"; a null value leaves v null.
        var v = valor?.ToString("0.####", CultureInfo.GetCultureInfo("es-MX"));
        // A null or empty type shows a dash whatever the value; unknown codes are shown raw next
        // to the value.
        return tipo switch
        {
            "01" => $"Porcentaje · {v}",
            "02" => $"Cuota fija · {v}",
            "03" => $"Veces UMI/VSM · {v}",
            null or "" => "—",
            _ => $"{tipo} · {v}"
        };
    }

    private async Task<int?> ResolverEmpresaAsync(CancellationToken ct)
    {
        // An explicitly requested company must pass the access check before it is used.
        if (EmpresaId is { } pedida)
        {
            await Acceso.ExigirAsync(pedida, ct);
            return pedida;
        }
        if (Filtrado) return null;
        // Sin empresa elegida y sin atravesar nada: la predeterminada del usuario.
        var ids = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), [], filtrado: false, ct);
        // FirstOrDefault yields 0 when no non-zero id exists, and that 0 is turned into null.
        return ids.FirstOrDefault(i => i != 0) is not 0 and var id ? id : null;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // El toast de "Aviso cargado" es de un solo uso: se toma al leer, para que un
        // recálculo posterior no lo arrastre.
        Aviso = TempData["Aviso"] as string;

        Empresas = (await Acceso.EmpresasVisiblesAsync(ct)).OrderBy(e => e.Rfc).ToList();

        // A missing query string binds 0 to both numbers, which falls into this branch and picks
        // the default period.
        if (Bimestre is < 1 or > 6 || Ejercicio is < 2000 or > 2100)
        {
            var ultimoCompleto = HoyMexico;
            var an = ultimoCompleto.Year;
            var bi = Bimestres.De(ultimoCompleto);
            // Steps back at least one bimester and keeps going while the deadline is today or
            // later. In January, for example, it first tries bimester 6 of the previous year and
            // moves to bimester 5 if that deadline has not passed.
            do
            {
                if (bi == 1) { an--; bi = 6; } else { bi--; }
            } while (Bimestres.FechaLimitePago(an, bi) >= ultimoCompleto);
            Ejercicio = an;
            Bimestre = bi;
        }

        // Drops any requested value that is not an upper-cased status name, matching the values
        // published in OpcionesEstatus.
        SelEstatus = SeleccionLista.De(Inc, Exc)
            .Filtrar(v => Enum.GetNames<EstatusAmortizacion>().Any(n => n.ToUpperInvariant() == v));

        var empresaId = await ResolverEmpresaAsync(ct);
        if (empresaId is null) return;

        // Projects only four columns into an untracked Empresa, so other properties keep their
        // defaults.
        Empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial, Activa = e.Activa })
            .FirstOrDefaultAsync(ct);
        // The resolved id may not match any row, in which case the page renders with no results.
        if (Empresa is null) return;

        // Writes the resolved id back so the view reflects a default company chosen automatically.
        EmpresaId = Empresa.Id;
        var r = await _validador.ValidarConLecturasAsync(Empresa.Id, Ejercicio, Bimestre, ct);
        // Counted before the status filter, so the view can compare filtered rows against the full
        // total.
        TotalRenglones = r.Renglones.Count;
        Renglones = r.Renglones.Where(x => SelEstatus.Coincide(x.Estatus.ToString())).ToList();
        LecturasFallidas = r.LecturasFallidas;
        RecibosInvalidos = r.RecibosInvalidos;

        // Loads every notice of the company, not only those of the selected bimester.
        Avisos = await _db.AvisosInfonavit.AsNoTracking()
            .Where(a => a.EmpresaId == Empresa.Id)
            .OrderBy(a => a.RegistroPatronal).ThenBy(a => a.Nss).ThenBy(a => a.FechaAviso)
            .ToListAsync(ct);
    }

    /// <summary>Carga el PDF del reporte del Infonavit: interpreta, registra el lote
    /// y deja los avisos listos para cuadrar el bimestre.</summary>
    public async Task<IActionResult> OnPostSubirAsync(int empresaId, IFormFile? archivo, CancellationToken ct)
    {
        // Access is checked before anything from the upload is read.
        await Acceso.ExigirAsync(empresaId, ct);

        // Missing, empty or over 5,242,880-byte files are rejected with a message instead of an
        // error response.
        if (archivo is null || archivo.Length == 0 || archivo.Length > TamanoMaximo)
            TempData["Aviso"] = "El archivo debe ser un PDF de hasta 5 MB.";
        else if (!archivo.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            TempData["Aviso"] = "Sube el reporte en PDF.";
        else
        {
            // The whole upload is buffered in memory; TamanoMaximo bounds its size.
            using var memoria = new MemoryStream();
            await archivo.CopyToAsync(memoria, ct);
            var r = await _avisos.SubirReporteAsync(empresaId, archivo.FileName, memoria.ToArray(),
                User.Identity?.Name ?? "usuario", ct);
            TempData["Aviso"] = r.Mensaje;
        }

        // Filtrado=true makes the following GET use this company instead of the default, and the
        // bound Ejercicio and Bimestre keep the selected period.
        return RedirectToPage(new { Filtrado = true, EmpresaId = empresaId, Ejercicio, Bimestre });
    }
}
