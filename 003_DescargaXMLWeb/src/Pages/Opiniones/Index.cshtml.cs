using DescargaXML.Core.Acceso;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.DocumentosPortal;
using DescargaXML.Web.Pages.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using DescargaXML.Core.Datos;
using ResultadoSolicitud = DescargaXML.Core.PortalSat.ResultadoSolicitud;

namespace DescargaXML.Web.Pages.Opiniones;

/// <summary>Fila de la tabla: opinión SAT e IMSS de una empresa.</summary>
public sealed record FilaOpiniones(int EmpresaId, string Rfc, string RazonSocial,
	EstadoOpinionEmpresa Sat, EstadoOpinionEmpresa Imss);

public class IndexModel : PageModel
{
	private const string Ruta = "/Opiniones";

	private readonly ServicioOpiniones _sat;
	private readonly ServicioOpinionesImss _imss;
	private readonly ServicioIntentosPortalSat _intentos;

	private readonly AppDbContext _db;
	private AccesoEmpresas? _acceso;
	private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

	public IndexModel(ServicioOpiniones sat, ServicioOpinionesImss imss, ServicioIntentosPortalSat intentos,
		AppDbContext db)
	{
		_db = db;
		_sat = sat;
		_imss = imss;
		_intentos = intentos;
	}

	[BindProperty(SupportsGet = true)]
	public List<int> EmpresaIds { get; set; } = new();

	[BindProperty(SupportsGet = true)]
	public bool Filtrado { get; set; }

	public IReadOnlyList<Empresa> ListaEmpresas { get; private set; } = Array.Empty<Empresa>();

	public IReadOnlyList<FilaOpiniones> Empresas { get; private set; } = Array.Empty<FilaOpiniones>();

	// Año elegido. Si no viene o está fuera de rango, es el actual.
	[BindProperty(SupportsGet = true)]
	public int Anio { get; set; }

	public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = Array.Empty<TarjetaResumen>();

	// Deja ver solo ese grupo de tarjetas. null = sin filtrar.
	[BindProperty(SupportsGet = true)]
	public string? SoloCon { get; set; }

	public FiltrosResumenModel FiltrosResumen { get; private set; } = new([], "dx-filtros", 0, false, Ruta);

	public Dictionary<int, List<ExclusionVigente>> ExclusionesImss { get; private set; } = new();

	public IReadOnlySet<int> NoEvaluadasImssEsteMes { get; private set; } = new HashSet<int>();

	public ListaVaciaModel? ListaVacia { get; private set; }

	/// <summary>Doce meses del año elegido para la fila IMSS.</summary>
	public IReadOnlyList<CeldaMes> CeldasImss(FilaOpiniones f)
		=> MatrizMensual.NoEvaluadas(MatrizMensual.DeOpinion(f.Imss, Anio, HoyMexico, TipoDocumentoPortalSat.OpinionImss),
			mes => NotaExclusionImss(f, mes));

	// Empresa excluida del IMSS en ese mes: se muestra la nota en vez de dejarla como pendiente.
	// Excepción: el mes corriente se deja intentar igual, salvo que ya no se evalúe.
	private string? NotaExclusionImss(FilaOpiniones f, int mes)
	{
		ExclusionVigente? exclusion = ExclusionesOpinionImss.Aplicable(ExclusionesImss, f.EmpresaId, Anio, mes);
		if (exclusion is null)
		{
			return null;
		}
		// An exclusion does not block the current month unless the company is also not evaluated
		// this month.
		if (Anio == HoyMexico.Year && mes == HoyMexico.Month && !NoEvaluadasImssEsteMes.Contains(f.EmpresaId))
		{
			return null;
		}

		// A missing note still shows text, so an excluded month never appears as pending.
		return exclusion.Nota ?? "Otra";
	}

	/// <summary>Fecha de hoy en hora de México.</summary>
	public DateOnly HoyMexico { get; private set; }

	public bool HayEnCurso { get; private set; }

	// Mensaje del último envío, guardado en TempData.
	public string? Aviso { get; private set; }

	public async Task OnGetAsync(CancellationToken ct)
	{
		Aviso = TempData["Aviso"] as string;
		HoyMexico = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
		// Año fuera de rango: el actual.
		if (Anio is < 2000 or > 2100)
		{
			Anio = HoyMexico.Year;
		}
		// Unknown group keys are dropped, so later lookups and Coincide only ever get known keys.
		if (SoloCon is not null && !(TarjetasOpiniones.Claves.ContainsKey(SoloCon)))
		{
			SoloCon = null;
		}

		EmpresaIds = await new ServicioEmpresaPredeterminada(_db)
			.ResolverAsync(UsuarioActual.Id(User), EmpresaIds, Filtrado, ct);
		// An empty selection becomes null, which means no company filter.
		List<int>? soloEmpresas = EmpresaIds.Count == 0 ? null : EmpresaIds;

		IReadOnlyList<Empresa> visibles = await Acceso.EmpresasVisiblesAsync(ct);
		// Orden alfabético por RFC.
		ListaEmpresas = visibles.OrderBy(e => e.Rfc).ToList();

		// Secuencial, no WhenAll: ambas consultas comparten el mismo AppDbContext.
		IReadOnlyList<EstadoOpinionEmpresa> sat = await _sat.EstadosAsync(soloEmpresas, ct);
		IReadOnlyList<EstadoOpinionEmpresa> imssTodos = await _imss.EstadosAsync(soloEmpresas, ct);
		// ToDictionary throws if the IMSS list repeats an EmpresaId.
		var imss = imssTodos.ToDictionary(e => e.EmpresaId);
		// Solo las empresas con estado en ambas instituciones.
		List<FilaOpiniones> todas = sat.Where(s => imss.ContainsKey(s.EmpresaId))
			.Select(s => new FilaOpiniones(s.EmpresaId, s.Rfc, s.RazonSocial, s, imss[s.EmpresaId])).ToList();

		// The range always spans the chosen year and the current year, so the current-month rule
		// has data even when looking at another year; Anio 2021 viewed in 2025 loads 2021 to 2025.
		var exclusiones = await ExclusionesOpinionImss.DeAsync(_db, todas.Select(f => f.EmpresaId).ToList(),
			Math.Min(Anio, HoyMexico.Year), Math.Max(Anio, HoyMexico.Year), ct);
		ExclusionesImss = exclusiones;
		// Empresas cuyo IMSS del mes corriente no se evalúa: se muestran como no evaluadas.
		IReadOnlySet<int> noEvaluadasImss = await _imss.NoEvaluadasEsteMesAsync(todas.Select(f => f.EmpresaId).ToList(), ct);
		NoEvaluadasImssEsteMes = noEvaluadasImss;
		// This runs before the cards, the filter and HayEnCurso, so none of the three counts a
		// not-evaluated current month as pending.
		todas = todas.Select(f => noEvaluadasImss.Contains(f.EmpresaId)
			? f with { Imss = f.Imss with { Estado = EstadoMesOpinion.NoEvaluada } } : f).ToList();

		var filtros = new FiltrosDocumentos(Ruta, Anio, EmpresaIds, SoloCon, []);
		Tarjetas = TarjetasOpiniones.Armar(todas, filtros.UrlSoloCon);
		// The cards are built from every row before this filter, so their counts ignore SoloCon.
		Empresas = SoloCon is null ? todas : todas.Where(f => TarjetasOpiniones.Coincide(f, SoloCon)).ToList();
		// Hay algo en curso si alguna fila tiene una solicitud pendiente.
		HayEnCurso = Empresas.Any(x => x.Sat.Estado is EstadoMesOpinion.EnCola
			or EstadoMesOpinion.EnProceso
			|| x.Imss.Estado is EstadoMesOpinion.EnCola or EstadoMesOpinion.EnProceso);

		FiltrosResumen = filtros.Resumen(ListaEmpresas,
			[new ChipFiltro($"Año: {Anio}", null)], TarjetasOpiniones.Claves.GetValueOrDefault(SoloCon ?? ""), Filtrado);
		ListaVacia = SoloCon is not null && Empresas.Count == 0
			? filtros.SinCoincidencias(TarjetasOpiniones.TextoVacio(SoloCon)) : null;
	}

	// Solicita la opinión de una empresa y vuelve con los mismos filtros.
	public async Task<IActionResult> OnPostBajarAsync(int empresaId, InstitucionOpinion institucion, CancellationToken ct)
	{
		// Access is checked before the request is queued, so a company outside the user's list is
		// never requested.
		await Acceso.ExigirAsync(empresaId, ct);
		ResultadoSolicitud r = await _intentos.SolicitarAsync(empresaId, Tipo(institucion), ct);
		TempData["Aviso"] = r.Mensaje;
		// The current filters are sent back so the page reloads with the same view; the bulk
		// handler returns without them.
		return RedirectToPage(new { Filtrado = true, Anio, EmpresaIds, SoloCon });
	}

	// Solicita la opinión de todas las empresas que el usuario puede ver.
	public async Task<IActionResult> OnPostBajarTodasAsync(InstitucionOpinion institucion, CancellationToken ct)
	{
		IReadOnlyCollection<int>? empresas = await Acceso.SoloEmpresasAsync(ct);
		// Only an empty set stops here; a null result is passed on unchanged to
		// SolicitarTodasAsync.
		if (empresas is not null && empresas.Count == 0)
		{
			TempData["Aviso"] = "No tienes empresas asignadas.";
			return RedirectToPage();
		}
		ResultadoSolicitud r = await _intentos.SolicitarTodasAsync(Tipo(institucion), ct, null, null, null, empresas);
		TempData["Aviso"] = r.Mensaje;
		return RedirectToPage();
	}

	public async Task<IActionResult> OnGetPdfAsync(int id, CancellationToken ct)
	{
		// The company is resolved from the document id first so access is checked before the PDF
		// is read; an unknown id gives 404.
		int? empresaId = await _sat.EmpresaIdDeAsync(id, ct);
		if (empresaId is null)
		{
			return NotFound();
		}
		await Acceso.ExigirAsync(empresaId.Value, ct);

		DescargaPdf? d = await _sat.ObtenerPdfAsync(id, ct);
		return RespuestaPdf.Para(this, d);
	}

	/// <summary>
	/// Any value other than Imss maps to the SAT opinion.
	/// </summary>
	private static TipoDocumentoPortalSat Tipo(InstitucionOpinion institucion) => institucion == InstitucionOpinion.Imss
		? TipoDocumentoPortalSat.OpinionImss : TipoDocumentoPortalSat.Opinion;
}
