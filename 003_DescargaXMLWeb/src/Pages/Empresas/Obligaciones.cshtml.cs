using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// La matriz de exclusiones: por empresa y ejercicio, marca cada obligación como excluida
/// y le asigna la regla que la justifica. Muestra además los topes de ingresos de las reglas
/// usadas y avisa si la omisión de la opinión ya no aplica por la nómina registrada.
/// </summary>
public class ObligacionesModel(
    AppDbContext db, ServicioExclusiones servicio, IngresosCobrados ingresos,
    TimeProvider reloj, IDetectorNominaImss detectorNomina) : PageModel
{
    private readonly AppDbContext _db = db;
    private readonly ServicioExclusiones _servicio = servicio;
    private readonly IngresosCobrados _ingresos = ingresos;
    private readonly TimeProvider _reloj = reloj;
    private readonly IDetectorNominaImss _detectorNomina = detectorNomina;
    private AccesoEmpresas? _acceso;

    /// <summary>La empresa puede no ser del dueño de la cuenta: la consola es multiempresa.</summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    public string Rfc { get; private set; } = "";
    public string RazonSocial { get; private set; } = "";
    public string TipoPersona { get; private set; } = "";
    public int EmpresaId { get; private set; }
    public IReadOnlyList<string> ObligacionesConstancia { get; private set; } = [];
    public IReadOnlyList<FilaObligacion> Filas { get; private set; } = [];
    public IReadOnlyList<LineaTope> Topes { get; private set; } = [];
    public IReadOnlyList<int> Ejercicios { get; private set; } = [];

    [BindProperty]
    public int Ejercicio { get; set; }
    [BindProperty]
    public ObligacionEvaluada Obligacion { get; set; }
    [BindProperty]
    public int? ReglaId { get; set; }
    [BindProperty]
    public string? Nota { get; set; }
    [BindProperty]
    public int? ReactivadaDesdeMes { get; set; }
    [BindProperty(SupportsGet = true)]
    public bool Alta { get; set; }

    /// <summary>Aviso de que la omisión de la opinión no aplica porque hay nómina que no es de asimilados.</summary>
    public string? AvisoOpinionImss { get; private set; }

    /// <summary>
    /// El catálogo no tiene reglas para el ejercicio marcado.
    /// </summary>
    public bool SinReglasDelEjercicio { get; private set; }

    /// <summary>El rol actual puede editar la matriz.</summary>
    public bool Editable { get; private set; }

    public string? Aviso { get; private set; }

    /// <summary>Quién puede editar.</summary>
    public static bool PuedeEditar(RolUsuario? rol) => rol is RolUsuario.Administrador or RolUsuario.OperadorXml;

    /// <summary>
    /// Takes the year in Mexico time, which can differ from the UTC year in the hours around New
    /// Year.
    /// </summary>
    private int AnioActual => HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).Year;

    public async Task<IActionResult> OnGetAsync(int id, int? ejercicio, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        Aviso = TempData["Aviso"] as string;
        // A missing year, or one outside 2000–2100, falls back to the current year.
        Ejercicio = ejercicio is >= 2000 and <= 2100 ? ejercicio.Value : AnioActual;
        return await CargarAsync(id, ct) ? Page() : NotFound();
    }

    public Task<IActionResult> OnPostGuardarAsync(int id, CancellationToken ct) =>
        CambiarAsync(id, usuario => _servicio.GuardarAsync(
            new DatosExclusion(id, Ejercicio, Obligacion, ReglaId, Nota, ReactivadaDesdeMes), usuario, ct), ct);

    public Task<IActionResult> OnPostQuitarAsync(int id, CancellationToken ct) =>
        CambiarAsync(id, _ => _servicio.QuitarAsync(id, Ejercicio, Obligacion, ct), ct);

    /// <summary>
    /// Marca como enterada la reactivación por tope.
    /// </summary>
    public Task<IActionResult> OnPostEnteradoAsync(int id, CancellationToken ct) =>
        CambiarAsync(id, usuario => _servicio.EnteradoAsync(id, Ejercicio, Obligacion, usuario, ct), ct);

    /// <summary>
    /// El ejercicio entero parte del anterior.
    /// </summary>
    public Task<IActionResult> OnPostCopiarAsync(int id, CancellationToken ct) =>
        CambiarAsync(id, usuario => _servicio.CopiarDelAnteriorAsync(id, Ejercicio, usuario, ct), ct);

    private async Task<IActionResult> CambiarAsync(
        int id, Func<int, Task<ResultadoExclusion>> accion, CancellationToken ct)
    {
        await Acceso.ExigirAsync(id, ct);
        // Needs both access to the company and an editing role. A request without a user id is
        // also refused.
        if (!PuedeEditar(RolActual.De(HttpContext)) || UsuarioActual.Id(User) is not { } usuarioId)
            return Forbid();

        var resultado = await accion(usuarioId);
        TempData["Aviso"] = resultado.Mensaje;
        // Redirecting after the post keeps a page refresh from repeating the change. The message
        // goes through TempData to OnGetAsync. "alta" is sent only when true, so a false value
        // leaves it out of the query string.
        return RedirectToPage(new { id, ejercicio = Ejercicio, alta = Alta ? true : (bool?)null });
    }

    /// <summary>
    /// Las reglas activas compatibles con esta obligación, más la que ya está guardada aunque hoy
    /// no aplique: quien revisa tiene que poder ver qué quedó y en qué estado.
    /// </summary>
    private static List<OpcionRegla> OpcionesDe(
        ObligacionEvaluada o, IEnumerable<ReglaFacilidad> activas, ExclusionObligacion? ex)
    {
        var opciones = activas
            .Where(r => r.Obligaciones.Incluye(o))
            .Select(r => new OpcionRegla(r.Id, r.Clave, r.Nombre))
            .ToList();
        // A saved rule missing from this year's active list is still offered so the stored choice
        // shows. It gets the "(desactivada)" suffix only when inactive or no longer covering this
        // obligation; one that is active and covers it but belongs to another year or person type
        // is added without the suffix.
        if (ex?.Regla is { } guardada && opciones.All(r => r.Id != guardada.Id))
        {
            var vigente = guardada.Activa && guardada.Obligaciones.Incluye(o);
            opciones.Add(new OpcionRegla(
                guardada.Id, guardada.Clave, vigente ? guardada.Nombre : guardada.Nombre + " (desactivada)"));
        }
        return opciones;
    }

    /// <summary>
    /// Sets the row order, and only these obligations get a row.
    /// </summary>
    private static readonly ObligacionEvaluada[] Orden =
        [ObligacionEvaluada.Mensual, ObligacionEvaluada.Diot, ObligacionEvaluada.Anual,
         ObligacionEvaluada.ContabilidadElectronica, ObligacionEvaluada.OpinionImss];

    /// <summary>Forma mínima de una regla para el desplegable.</summary>
    public sealed record OpcionRegla(int Id, string Clave, string Nombre);

    public sealed record FilaObligacion(
        ObligacionEvaluada Obligacion,
        string Nombre,
        bool Marcada,
        int? ReglaId,
        string? Nota,
        int? ReactivadaDesdeMes,
        bool ReactivadaPorTope,
        bool PorEnterar,
        string? Quien,
        IReadOnlyList<OpcionRegla> Reglas);

    /// <summary>
    /// Una línea de los topes: el cálculo, o el aviso de que no se revisó porque el dato
    /// anterior no está. <paramref name="Texto"/> ya va listo para mostrar.
    /// </summary>
    public sealed record LineaTope(string Texto);

    /// <summary>
    /// Carga la empresa, las reglas activas del ejercicio y la fila de cada obligación.
    /// Devuelve falso si la empresa no existe.
    /// </summary>
    private async Task<bool> CargarAsync(int id, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .FirstOrDefaultAsync(ct);
        if (empresa is null)
            return false;

        EmpresaId = empresa.Id;
        Rfc = empresa.Rfc;
        RazonSocial = empresa.RazonSocial;
        // The person type comes from the RFC and limits which rules are loaded.
        var persona = ReglasExclusion.PersonaDe(empresa.Rfc);
        TipoPersona = persona == PersonaRegla.Moral ? "Persona moral" : "Persona física";
        Editable = PuedeEditar(RolActual.De(HttpContext));

        var anio = AnioActual;
        // The current year and the two before, e.g. 2023–2025 in 2025. A requested year outside
        // that range is added so the selector still shows it.
        var ejercicios = Enumerable.Range(anio - 2, 3).ToList();
        if (!ejercicios.Contains(Ejercicio))
            ejercicios.Add(Ejercicio);
        Ejercicios = ejercicios.OrderByDescending(e => e).ToList();

        ObligacionesConstancia = await _db.ObligacionesFiscales.AsNoTracking()
            .Where(o => o.EmpresaId == id && o.Familia != null)
            .OrderBy(o => o.Familia).Select(o => o.Descripcion)
            .ToListAsync(ct);

        var reglas = await _db.ReglasFacilidad.AsNoTracking()
            .Where(r => r.Ejercicio == Ejercicio && r.Persona == persona && r.Activa)
            .OrderBy(r => r.Clave)
            .ToListAsync(ct);

        // Checks every rule of the year, of any person type and active or not. It is true only
        // when the catalog has nothing for that year, so the dropdowns can be empty while it stays
        // false.
        SinReglasDelEjercicio = !await _db.ReglasFacilidad
            .AnyAsync(r => r.Ejercicio == Ejercicio, ct);

        var exclusiones = await _db.ExclusionesObligacion.AsNoTracking()
            .Include(e => e.Regla)
            .Where(e => e.EmpresaId == id && e.Ejercicio == Ejercicio)
            .ToListAsync(ct);
        // The person shown is the last modifier, or the creator if nobody modified it.
        var idsUsuarios = exclusiones.Select(e => e.ModificadoPorId ?? e.CreadoPorId).Distinct().ToList();
        var nombres = await _db.Usuarios.AsNoTracking()
            .Where(u => idsUsuarios.Contains(u.Id))
            .Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos })
            .ToDictionaryAsync(u => u.Id, u => Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos), ct);

        Filas = Orden.Select(o =>
        {
            var ex = exclusiones.FirstOrDefault(e => e.Obligacion == o);
            // An unknown user shows as "—". The date is the last change in Mexico time.
            var quien = ex is null ? null
                : $"{nombres.GetValueOrDefault(ex.ModificadoPorId ?? ex.CreadoPorId, "—")}, "
                + HoraMexico.DesdeUtc(ex.ModificadoUtc ?? ex.CreadoUtc).ToString("dd/MM/yyyy");
            return new FilaObligacion(
                o, o.Nombre(), ex is not null, ex?.ReglaFacilidadId, ex?.Nota,
                ex?.ReactivadaDesdeMes, ex?.ReactivadaPorTope ?? false,
                ex is { ReactivadaPorTope: true, TopeEnteradoUtc: null },
                quien, OpcionesDe(o, reglas, ex));
        }).ToList();

        // La omisión de la opinión marcada deja de aplicar si hay nómina que no es de asimilados.
        AvisoOpinionImss = null;
        // The payroll lookup runs only when the IMSS opinion row is marked, and it uses today's
        // date in Mexico.
        if (Filas.Any(f => f.Obligacion == ObligacionEvaluada.OpinionImss && f.Marcada)
            && await _detectorNomina.UltimoReciboNoAsimiladoAsync(
                   id, DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime)), ct)
                is { } ultimoNoAsimilado)
        {
            AvisoOpinionImss =
                $"La omisión no aplica: hay nómina que no es de asimilados a salarios (último recibo del {ultimoNoAsimilado:dd/MM/yyyy}).";
        }

        // Los topes de las reglas usadas: los ingresos del ejercicio a la fecha y los del anterior.
        var reglasConTope = exclusiones.Select(e => e.Regla).Where(r => r?.Tope is not null).DistinctBy(r => r!.Id).ToList();
        if (reglasConTope.Count > 0)
        {
            // Income is computed once for both years and shared by every rule below.
            var actual = await _ingresos.CalcularAsync(id, empresa.Rfc, Ejercicio, ct);
            var anterior = await _ingresos.CalcularAsync(id, empresa.Rfc, Ejercicio - 1, ct);
            var es = CultureInfo.GetCultureInfo("es-MX");
            var topes = new List<LineaTope>();
            foreach (var regla in reglasConTope)
            {
                topes.Add(new LineaTope(
                    $"{regla!.Clave}: ingresos {Ejercicio} a la fecha ${actual.Total.ToString("N0", es)} de ${regla.Tope!.Value.ToString("N0", es)}."));
                if (regla.BaseTope is BaseTope.EjercicioAnterior or BaseTope.Ambos)
                {
                    // With zero CFDI considered, the prior total is not shown as a real figure but
                    // reported as not reviewed.
                    topes.Add(new LineaTope(anterior.CfdiConsiderados > 0
                        ? $"{regla.Clave}: ingresos {Ejercicio - 1} ${anterior.Total.ToString("N0", es)}."
                        : $"{regla.Clave}: sin CFDI de {Ejercicio - 1} en Control Agent, el tope del ejercicio anterior no se revisó."));
                }
                if (ReglasExclusion.NoAplicaraElSiguiente(
                        regla, new IngresosTope(anterior.CfdiConsiderados > 0 ? anterior.Total : null, actual.Meses)))
                {
                    topes.Add(new LineaTope(
                        $"Con estos ingresos, la regla {regla.Clave} no aplicará en {Ejercicio + 1}."));
                }
            }
            // Counts the CFDI left out of both years together.
            var sinCalcular = actual.SinCalcular + anterior.SinCalcular;
            if (sinCalcular > 0)
                topes.Add(new LineaTope($"{sinCalcular} CFDI sin tipo de cambio o sin importe del pago no se sumaron."));
            Topes = topes;
        }

        return true;
    }
}
