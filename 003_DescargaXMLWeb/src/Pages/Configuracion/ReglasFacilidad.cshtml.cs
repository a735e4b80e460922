/*
 * Lets administrators view, edit and carry forward the per-year facility rules stored in
 * ReglasFacilidad. The GET handler lists the distinct years, newest first, picks one, and loads
 * that year's rules sorted by Clave and then Persona. The Guardar post checks the form and writes
 * it onto one existing rule. The AgregarEjercicio post copies the latest year's rules into the
 * following year. Each post stores a message in TempData["Aviso"] and redirects, and the GET
 * handler reads and shows that message.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.Licencias;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>
/// Modification timestamps come from the injected TimeProvider rather than the system clock
/// directly.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class ReglasFacilidadModel(
    AppDbContext db,
    System.TimeProvider reloj) : PageModel
{
    [BindProperty] public string Nombre { get; set; } = "";
    [BindProperty] public ObligacionEvaluada[] Obligaciones { get; set; } = [];

    public IReadOnlyList<int> Ejercicios { get; private set; } = [];
    public IReadOnlyList<ReglaFacilidad> Reglas { get; private set; } = [];

    [BindProperty] public int Id { get; set; }
    [BindProperty] public string? Tope { get; set; }
    [BindProperty] public BaseTope BaseTope { get; set; }
    [BindProperty] public ReactivacionTope Reactivacion { get; set; }
    [BindProperty] public bool Activa { get; set; }
    public int Ejercicio { get; private set; }
    public string? Aviso { get; private set; }

    public async Task OnGetAsync(int? ejercicio, CancellationToken ct)
    {
        Aviso = TempData["Aviso"] as string;
        Ejercicios = await db.ReglasFacilidad.Select(r => r.Ejercicio).Distinct().OrderByDescending(a => a).ToListAsync(ct);
        // A requested year that has no rules falls back to the newest year. With an empty table,
        // FirstOrDefault gives 0, so Reglas comes out empty.
        Ejercicio = ejercicio is { } e && Ejercicios.Contains(e) ? e : Ejercicios.FirstOrDefault();
        Reglas = await db.ReglasFacilidad.AsNoTracking()
            .Where(r => r.Ejercicio == Ejercicio)
            .OrderBy(r => r.Clave).ThenBy(r => r.Persona)
            .ToListAsync(ct);
    }

    public async Task<IActionResult> OnPostGuardarAsync(CancellationToken ct)
    {
        // The rule is loaded with change tracking, so the SaveChangesAsync call below updates this
        // row.
        var regla = await db.ReglasFacilidad.FirstOrDefaultAsync(r => r.Id == Id, ct);
        if (regla is null) return NotFound();

        if (string.IsNullOrWhiteSpace(Nombre) || Nombre.Trim().Length > 200)
        {
            TempData["Aviso"] = "Escribe un nombre de hasta 200 caracteres.";
            return RedirectToPage(new { ejercicio = regla.Ejercicio });
        }
        // An empty Tope means the rule has no cap and stays null. Text is parsed with invariant
        // culture, so "1,500.50" gives 1500.50. Unparseable text, zero or negative values become
        // -1, so the single check below rejects them all.
        decimal? tope = null;
        if (!string.IsNullOrWhiteSpace(Tope))
        {
            if (!decimal.TryParse(Tope.Trim(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var t) || t <= 0)
                tope = -1;
            else tope = t;
        }
        if (tope is <= 0)
        {
            TempData["Aviso"] = "El tope debe ser mayor que cero, o déjalo vacío si la regla no tiene tope.";
            return RedirectToPage(new { ejercicio = regla.Ejercicio });
        }
        if (Obligaciones.Length == 0)
        {
            TempData["Aviso"] = "Marca al menos una obligación.";
            return RedirectToPage(new { ejercicio = regla.Ejercicio });
        }

        regla.Nombre = Nombre.Trim();
        regla.Tope = tope;
        regla.BaseTope = BaseTope;
        regla.Reactivacion = Reactivacion;
        // ORs the flag of each checked obligation together. For example, flags 1 and 4 combine to
        // 5.
        regla.Obligaciones = Obligaciones.Aggregate((ObligacionesRegla)0, (acc, o) => acc | o.Bandera());
        regla.Activa = Activa;
        // Records who changed the rule and when.
        regla.ModificadoPorId = UsuarioActual.Id(User);
        regla.ModificadoUtc = reloj.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(ct);

        TempData["Aviso"] = $"Regla {regla.Clave} de {regla.Ejercicio} guardada.";
        return RedirectToPage(new { ejercicio = regla.Ejercicio });
    }

    /// <summary>
    /// Crea las reglas del ejercicio siguiente duplicando las del último. El SAT publica cada
    /// año la RMF con sus propias cifras: copiar es el punto de partida, no el resultado —
    /// el aviso dice que revises cada tope contra la RMF nueva.
    /// </summary>
    public async Task<IActionResult> OnPostAgregarEjercicioAsync(CancellationToken ct)
    {
        // Casting to int? makes MaxAsync return null on an empty table instead of throwing.
        var ultimo = await db.ReglasFacilidad.MaxAsync(r => (int?)r.Ejercicio, ct);
        if (ultimo is null)
        {
            TempData["Aviso"] = "No hay reglas que copiar.";
            return RedirectToPage();
        }
        // The new year is the latest year plus one. Running this again copies from that new year.
        var nuevo = ultimo.Value + 1;
        var origen = await db.ReglasFacilidad.AsNoTracking().Where(r => r.Ejercicio == ultimo).ToListAsync(ct);
        foreach (var r in origen)
            db.ReglasFacilidad.Add(new ReglaFacilidad
            {
                Ejercicio = nuevo, Clave = r.Clave, Persona = r.Persona,
                Nombre = r.Nombre.Replace($"RMF {ultimo}", $"RMF {nuevo}"), Obligaciones = r.Obligaciones,
                Tope = r.Tope, BaseTope = r.BaseTope, Reactivacion = r.Reactivacion,
                Activa = r.Activa,
                ModificadoPorId = UsuarioActual.Id(User), ModificadoUtc = reloj.GetUtcNow().UtcDateTime
            });
        // All copies are saved in a single SaveChangesAsync call.
        await db.SaveChangesAsync(ct);
        TempData["Aviso"] = $"Se copiaron {origen.Count} reglas de {ultimo} a {nuevo}. Revisa topes y números de regla con la RMF {nuevo}.";
        return RedirectToPage(new { ejercicio = nuevo });
    }
}
