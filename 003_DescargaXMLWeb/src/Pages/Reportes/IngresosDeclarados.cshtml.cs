using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Ingresos declarados a las piezas emitidas (Producto 5-3): los ingresos con IVA de las
/// declaraciones comparados mes por mes contra las facturas de ingreso vigentes.
/// </summary>
public class IngresosDeclaradosModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ReporteIngresosDeclarados _reporte;
    private readonly ServicioIngresosDeclaracion _lectura;
    private readonly TimeProvider _reloj;
    private readonly ILogger<IngresosDeclaradosModel> _log;

    public IngresosDeclaradosModel(AppDbContext db, ReporteIngresosDeclarados reporte,
        ServicioIngresosDeclaracion lectura, TimeProvider reloj, ILogger<IngresosDeclaradosModel> log)
    {
        _db = db;
        _reporte = reporte;
        _lectura = lectura;
        _reloj = reloj;
        _log = log;
    }

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public IReadOnlyList<int> Ejercicios { get; private set; } = [];

    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Built on first use and reused for the rest of the request.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>Señala que la página ya se consultó con sus filtros.</summary>
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? EmpresaId { get; set; }

    [BindProperty(SupportsGet = true)]
    public int Ejercicio { get; set; }

    /// <summary>Reporte ya calculado, o null cuando la página se abrió sin consultar.</summary>
    public ResultadoIngresosDeclarados? Resultado { get; private set; }

    /// <summary>Hoy en la hora de México: el mismo corte para el saldo y el aviso de declaraciones.</summary>
    private DateOnly HoyMexico => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// La empresa consultada: la pedida en la URL o, si aún no se filtró, la predeterminada de quien entra.
    /// </summary>
    private async Task<int?> ResolverEmpresaAsync(CancellationToken ct)
    {
        // A company given in the URL is checked with ExigirAsync before anything is read for it.
        if (EmpresaId is int pedida)
        {
            await Acceso.ExigirAsync(pedida, ct);
            return pedida;
        }
        // A filtered request without a company means the selection was cleared, so no default is
        // chosen and no report is shown.
        if (Filtrado)
        {
            return null;
        }
        var visibles = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), [], false, ct);
        // Zero is skipped as an id; with no other id the page stays without a company.
        var primera = visibles.FirstOrDefault(i => i != 0);
        return primera != 0 ? primera : null;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var visibles = await Acceso.EmpresasVisiblesAsync(ct);
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();
        var empresaId = await ResolverEmpresaAsync(ct);
        if (empresaId is not int empresa)
        {
            return;
        }
        // UrlCfdis and UrlPendiente read EmpresaId!.Value, so they work only after this
        // assignment.
        EmpresaId = empresa;
        var declarados = await _reporte.EjerciciosAsync(empresa, ct);
        // The current Mexico year is always offered, e.g. declared years 2023 and 2022 seen in
        // 2025 give 2025, 2023, 2022.
        Ejercicios = declarados.Append(HoyMexico.Year).Distinct().OrderByDescending(x => x).ToList();
        // Catches a year outside 2000–2100, including the 0 left when the query has none; the
        // fallback is the first declared year as returned, or the current year.
        if (!EjercicioValido(Ejercicio))
        {
            Ejercicio = declarados.Count > 0 ? declarados[0] : HoyMexico.Year;
        }

        // Reads new declarations before generating so they enter this report; a failure leaves the
        // data read before.
        await LeerSinFallarAsync(empresa, ct);
        Resultado = await _reporte.GenerarAsync(empresa, Ejercicio, HoyMexico, ct);
        // GenerarAsync may return null, in which case no resolutions are attached.
        if (Resultado is not null)
        {
            Resultado = await _reporte.ResolucionesAsync(Resultado, ct);
        }
    }

    public async Task<IActionResult> OnGetExcelAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        // The year comes straight from the query, so it is validated before any access check or
        // read.
        if (!EjercicioValido(ejercicio))
        {
            return NotFound();
        }
        var resultado = await GenerarAsync(empresaId, ejercicio, ct);
        if (resultado is null)
        {
            return NotFound();
        }
        // ArmarResoluciones returns null when there is nothing to explain, and then the sheet is
        // left out.
        var hojas = new List<(string Nombre, Core.Pdf.TablaPdf Tabla)>
        {
            ("Ingresos declarados", TablaIngresosDeclarados.Armar(resultado))
        };
        if (TablaIngresosDeclarados.ArmarResoluciones(resultado) is { } resoluciones)
        {
            hojas.Add(("Diferencias explicadas", resoluciones));
        }
        var archivo = GeneradorExcelReporte.GenerarHojas(hojas);
        return File(archivo,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"IngresosDeclarados_{resultado.Rfc}_{ejercicio}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        if (!EjercicioValido(ejercicio))
        {
            return NotFound();
        }
        var resultado = await GenerarAsync(empresaId, ejercicio, ct);
        if (resultado is null)
        {
            return NotFound();
        }
        var tablas = new List<Core.Pdf.TablaPdf> { TablaIngresosDeclarados.Armar(resultado) };
        if (TablaIngresosDeclarados.ArmarResoluciones(resultado) is { } resoluciones)
        {
            tablas.Add(resoluciones);
        }
        var pdf = Core.Pdf.GeneradorPdfReporte.Generar(tablas);
        return File(pdf, "application/pdf", $"IngresosDeclarados_{resultado.Rfc}_{ejercicio}.pdf");
    }

    /// <summary>Año calendario plausible; guarda al filtro y a los <c>asp-route</c> de los enlaces.</summary>
    private static bool EjercicioValido(int ejercicio) => ejercicio is >= 2000 and <= 2100;

    /// <summary>
    /// Genera el reporte de la empresa para exportarlo: exige el acceso y lee antes la sección
    /// de ingresos de las declaraciones.
    /// </summary>
    private async Task<ResultadoIngresosDeclarados?> GenerarAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        // Exports take the company from the query, not from ResolverEmpresaAsync, so access is
        // enforced here.
        await Acceso.ExigirAsync(empresaId, ct);
        await LeerSinFallarAsync(empresaId, ct);
        var resultado = await _reporte.GenerarAsync(empresaId, ejercicio, HoyMexico, ct);
        return resultado is null ? null : await _reporte.ResolucionesAsync(resultado, ct);
    }

    /// <summary>
    /// La lectura de la sección es de mejor esfuerzo: si el SAT demora o falla, la página se sigue
    /// abriendo con la tabla ya leída antes, en vez de romper el reporte.
    /// </summary>
    private async Task LeerSinFallarAsync(int empresaId, CancellationToken ct)
    {
        try
        {
            await _lectura.LeerPendientesNuevasAsync(empresaId, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "No se pudo leer la sección de ingresos de las declaraciones de la empresa {EmpresaId}", empresaId);
        }
    }

    /// <summary>Envía cada diferencia a la consulta de Cfdis de ese mes —acotada a la misma empresa.</summary>
    public string UrlCfdis(int mes)
    {
        // mes must be 1–12. Example: Ejercicio 2024, mes 2 gives 1 to 29 February 2024.
        var desde = new DateTime(Ejercicio, mes, 1);
        var hasta = new DateTime(Ejercicio, mes, DateTime.DaysInMonth(Ejercicio, mes));
        // Limited to issued, valid income invoices ("I") of the same company as the page.
        return LigasTablero.Historial(EmpresaId!.Value, desde, hasta, SentidoFiltro.Emitidas,
            ["I"], null, null, EstatusCfdiFiltro.Vigentes);
    }

    /// <summary>Envía el remanente a su pendiente —no a la consulta de diferencias— para atenderlo o descartarlo.</summary>
    public string UrlPendiente(ResolucionMes x) =>
        x.PendienteId is int id
            ? Core.Avisos.EnlacesAvisos.Atender("", id, EmpresaId!.Value, Ejercicio, x.Mes)
              + (x.Estado == EstadoResolucionMes.Resuelto ? "&VerResueltos=true" : "")
            : "";
}
