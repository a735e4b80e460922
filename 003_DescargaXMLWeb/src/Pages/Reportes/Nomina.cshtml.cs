using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Nomina;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Reporte de nómina: muestra los recibos de una empresa en un periodo, con tarjetas de
/// resumen, y baja esos mismos datos a Excel.
/// </summary>
public class NominaModel : PageModel
{
  private const string Ruta = "/Reportes/Nomina";

  private readonly AppDbContext _db;
  private readonly ServicioReporteNomina _servicio;
  private AccesoEmpresas? _acceso;
  private List<int> _pedidas = new();

  // Qué grupo de filtros se omite en la consulta (ver ConsultaSin).
  [Flags]
  private enum Omitir
  {
    /// <summary>
    /// Powers of two so several groups can be combined in one value.
    /// </summary>
    Nada = 0,
    Empresas = 1,
    TipoNomina = 2,
    Empleado = 4,
  }

  /// <summary>Empresas pedidas en la consulta.</summary>
  [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = new();
  /// <summary>
  /// Without query values the range is the current month up to today.
  /// </summary>
  [BindProperty(SupportsGet = true)] public DateTime FechaInicio { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
  [BindProperty(SupportsGet = true)] public DateTime FechaFin { get; set; } = DateTime.Today;

  /// <summary>Cómo se agrupa la tabla principal: por empleado o por concepto.</summary>
  [BindProperty(SupportsGet = true)] public string Vista { get; set; } = "Empleado";

  public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
  public List<string> ErroresFiltro { get; } = new();
  public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = Array.Empty<TarjetaResumen>();
  public FiltrosResumenModel FiltrosResumen { get; private set; } = new(Array.Empty<ChipFiltro>(), "dx-filtros", 0, false, Ruta);

  public NominaModel(AppDbContext db, ServicioReporteNomina servicio)
  {
    _db = db;
    _servicio = servicio;
  }

  [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }

  /// <summary>Tipo de nómina a mostrar: <c>O</c> ordinaria, <c>E</c> extraordinaria o vacío para ambas.</summary>
  [BindProperty(SupportsGet = true)] public string? TipoNomina { get; set; }

  /// <summary>RFC del empleado: acota el reporte a un solo empleado (la vista de conceptos).</summary>
  [BindProperty(SupportsGet = true)] public string? Empleado { get; set; }

  public ReporteNomina? Reporte { get; private set; }

  public bool PorConcepto => string.Equals(Vista, "Concepto", StringComparison.OrdinalIgnoreCase);

  // "Aún no hay CFDI…" cuando no se filtró; "no coincide…" cuando sí.
  public ListaVaciaModel? ListaVacia { get; private set; }

  private string ConsultaSin(Omitir o)
  {
    List<string> partes = new() { "Filtrado=true" };
    if ((o & Omitir.Empresas) == 0)
      partes.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));
    partes.Add($"FechaInicio={FechaInicio:yyyy-MM-dd}");
    partes.Add($"FechaFin={FechaFin:yyyy-MM-dd}");
    if ((o & Omitir.TipoNomina) == 0 && TipoNominaValido() is { } tn) partes.Add("TipoNomina=" + tn);
    if ((o & Omitir.Empleado) == 0 && RfcEmpleado() is { } rfc) partes.Add("Empleado=" + Uri.EscapeDataString(rfc));
    return string.Join("&", partes);
  }

  /// <summary>La consulta del reporte completo con todos sus filtros.</summary>
  public string Consulta() => ConsultaSin(Omitir.Nada);

  /// <summary>
  /// Consulta del mismo reporte, cerrado sobre un empleado (la vista de conceptos). La encabeza
  /// siempre <c>Filtrado=true</c>.
  /// </summary>
  public string ConsultaConcepto(string rfc) =>
    ConsultaSin(Omitir.Empleado) + "&Vista=Concepto&Empleado=" + Uri.EscapeDataString(rfc.Trim().ToUpperInvariant());

  // Pastillas de filtro: el rango de fechas, que no se quita, y una por filtro aplicado,
  // cada una con la liga al reporte sin ese filtro.
  private void ComponerResumen(bool hayDatos)
  {
    List<ChipFiltro> chips = new() { new ChipFiltro($"{FechaInicio:dd/MM/yyyy} – {FechaFin:dd/MM/yyyy}", null) };

    // Each removal link keeps the dates and the other filters and still carries Filtrado=true.
    string Quitar(Omitir o) => "/Reportes/Nomina?" + ConsultaSin(o);

    List<int> empresas = EmpresaIds.Distinct().ToList();
    if (empresas.Count == 1)
    {
      // Falls back to the id when the company is not among the visible ones.
      string rfc = Empresas.FirstOrDefault(e => e.Id == empresas[0])?.Rfc ?? empresas[0].ToString();
      chips.Add(new ChipFiltro("Empresa: " + rfc, Quitar(Omitir.Empresas)));
    }
    else if (empresas.Count > 1)
      chips.Add(new ChipFiltro($"Empresas: {empresas.Count}", Quitar(Omitir.Empresas)));

    if (TipoNominaValido() is { } tipo)
      chips.Add(new ChipFiltro(tipo == "E" ? "Nómina extraordinaria" : "Nómina ordinaria", Quitar(Omitir.TipoNomina)));
    if (RfcEmpleado() is { } rfc2)
      chips.Add(new ChipFiltro("Empleado: " + rfc2, Quitar(Omitir.Empleado)));

    FiltrosResumen = new FiltrosResumenModel(
      chips,
      "dx-filtros",
      Filtrado ? chips.Count(c => c.UrlQuitar is not null) : 0,
      ErroresFiltro.Count > 0,
      Ruta);

    // El aviso de lista vacía se muestra cuando no hay datos; con un error de entrada tiene
    // prioridad el aviso del error, que sí dice qué corregir.
    ListaVacia = hayDatos || ErroresFiltro.Count > 0 ? null : ListasVacias.Reporte(Filtrado, Ruta);
  }

  public async Task OnGetAsync(CancellationToken ct)
  {
    await CargarEmpresasAsync(ct);
    bool filtrado = FiltrosValidos();

    // Invalid input skips building the request, so access is only demanded once the filters are
    // valid.
    if (filtrado && await SolicitudAsync(ct) is { } solicitud)
    {
      Reporte = await _servicio.GenerarAsync(solicitud, ct);
      Tarjetas = TarjetasNomina.Armar(Reporte.Resultado.Totales);
    }

    // With no report the lifted comparison yields false, so the empty-list notice is chosen.
    ComponerResumen(Reporte?.Resultado.Totales.Recibos > 0);
  }

  public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
  {
    if (!FiltrosValidos()) return FiltrosInvalidos();
    // The Excel handler answers 400 with the error texts joined by spaces instead of rendering the
    // page.
    if (await SolicitudAsync(ct) is not { } solicitud) return FiltrosInvalidos();

    ReporteNomina reporte = await _servicio.GenerarAsync(solicitud, ct);
    return File(
      GeneradorExcelNomina.Generar(reporte),
      "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
      GeneradorExcelNomina.NombreArchivo(reporte.EmpresaRfc, reporte.FechaInicio, reporte.FechaFin));
  }

  /// <summary>Arma la solicitud exigiendo acceso a cada empresa pedida.</summary>
  private async Task<SolicitudReporteNomina?> SolicitudAsync(CancellationToken ct)
  {
    foreach (int id in _pedidas.Distinct())
      await Acceso.ExigirAsync(id, ct);

    List<int> ids = EmpresaIds.Distinct().ToList();
    // The payroll report takes exactly one company; zero or several add an error and no report is
    // built.
    if (ids.Count != 1)
    {
      ErroresFiltro.Add("Elige una sola empresa para el reporte de nómina.");
      return null;
    }

    return new SolicitudReporteNomina(ids[0], FechaInicio, FechaFin, TipoNominaValido(), RfcEmpleado());
  }

  private bool FiltrosValidos()
  {
    // Errors are rebuilt on each call so earlier messages do not pile up.
    ErroresFiltro.Clear();

    // A failed bind leaves the date at its default, so ModelState is checked first and the order
    // comparison only runs on dates that parsed.
    if ((ModelState.TryGetValue(nameof(FechaInicio), out ModelStateEntry? fi) && fi.Errors.Count > 0)
        || (ModelState.TryGetValue(nameof(FechaFin), out ModelStateEntry? ff) && ff.Errors.Count > 0))
      ErroresFiltro.Add("Alguna fecha no es válida; usa el formato AAAA-MM-DD.");
    else if (FechaInicio.Date > FechaFin.Date)
      ErroresFiltro.Add("La fecha inicial no puede ser mayor que la final.");

    string? rfc = RfcEmpleado();
    if (rfc is not null && !CatalogoSat.EsRfcValido(rfc))
      ErroresFiltro.Add("El RFC del empleado no es válido (12 o 13 letras y números).");

    return ErroresFiltro.Count == 0;
  }

  // Solo "O" u "E"; cualquier otro valor se ignora y se muestran las dos.
  private string? TipoNominaValido()
  {
    string? tn = TipoNomina?.Trim().ToUpperInvariant();
    // Case and surrounding spaces are normalized, so " e " counts as E.
    return tn is "O" or "E" ? tn : null;
  }

  private string? RfcEmpleado() =>
    string.IsNullOrWhiteSpace(Empleado) ? null : Empleado.Trim().ToUpperInvariant();

  private async Task CargarEmpresasAsync(CancellationToken ct)
  {
    // EmpresaIds is replaced by what ResolverAsync returns, so everything after this works on the
    // resolved companies, not the raw request.
    EmpresaIds = await new ServicioEmpresaPredeterminada(_db).ResolverAsync(usuarioId: UsuarioActual.Id(User), enviadas: EmpresaIds, filtrado: Filtrado, ct);

    List<Empresa> visibles = await Acceso.EmpresasVisiblesAsync(ct, true);
    Empresas = visibles.OrderBy(e => e.Rfc).ToList();
  }

  private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

  public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
  {
    // Keep the companies as requested before the trim, so SolicitudAsync still demands access to
    // each of them, including any that RecorteEmpresas drops. This must run before AplicarAsync
    // replaces EmpresaIds.
    _pedidas = EmpresaIds.ToList();
    EmpresaIds = await RecorteEmpresas.AplicarAsync(context, EmpresaIds, Filtrado, Acceso, HttpContext.RequestAborted);
    await next();
  }

  private BadRequestObjectResult FiltrosInvalidos() => BadRequest(string.Join(" ", ErroresFiltro));
}
