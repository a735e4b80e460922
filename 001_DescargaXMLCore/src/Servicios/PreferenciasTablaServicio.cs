using System.Linq.Expressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Persiste, por usuario y página, la disposición de una tabla del portal: la
/// vista activa, las columnas añadidas, las ocultas y el orden.
/// </summary>
public sealed class PreferenciasTablaServicio
{
    private readonly AppDbContext _db;

    public PreferenciasTablaServicio(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Disposición guardada de una página. <c>null</c> si no hay usuario o si el
    /// usuario nunca la ha guardado; entonces se aplica el valor por defecto del código.
    /// </summary>
    public async Task<PreferenciaVista?> LeerAsync(int? usuarioId, string pagina, CancellationToken ct)
    {
        // Sin usuario no hay preferencia que leer.
        if (usuarioId is not int id)
            return null;

        var p = await _db.PreferenciasTabla.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UsuarioId == id && x.Pagina == pagina, ct);

        // The direction only counts when an order is stored, so a saved `OrdenDesc` with no
        // `Orden` reads as ascending.
        return p is null
            ? null
            : new PreferenciaVista(
                p.Vista,
                Partir(p.ColumnasExtra),
                Partir(p.ColumnasOcultas),
                string.IsNullOrWhiteSpace(p.Orden) ? null : p.Orden,
                p.Orden is not null && p.OrdenDesc == true);
    }

    /// <summary>Cambia la vista activa y limpia las columnas añadidas y ocultas.</summary>
    public Task GuardarVistaAsync(int usuarioId, string pagina, string vista, CancellationToken ct)
        => GuardarAsync(usuarioId, pagina, p => { p.Vista = vista; p.ColumnasExtra = null; p.ColumnasOcultas = null; }, ct);

    /// <summary>Cambia la vista y sus columnas. Una lista sin claves válidas limpia la columna guardada.</summary>
    public Task GuardarColumnasAsync(
        int usuarioId,
        string pagina,
        string vista,
        IEnumerable<string> extra,
        IEnumerable<string> ocultas,
        CancellationToken ct)
        => GuardarAsync(usuarioId, pagina, p =>
        {
            // A list with no valid keys becomes null, not an empty string, so the saved column is
            // cleared.
            p.Vista = vista;
            p.ColumnasExtra = Unir(extra);
            p.ColumnasOcultas = Unir(ocultas);
        }, ct);

    /// <summary>
    /// Orden de la tabla (ordenación en el servidor). Vacío limpia el orden y la
    /// dirección le acompaña.
    /// </summary>
    public Task GuardarOrdenAsync(
        int usuarioId,
        string pagina,
        string? orden,
        bool desc,
        CancellationToken ct)
        => GuardarAsync(usuarioId, pagina, p =>
        {
            // Blank or whitespace clears the order, and a kept value is trimmed.
            p.Orden = string.IsNullOrWhiteSpace(orden) ? null : orden.Trim();
            // The direction is cleared along with the order, so it is never stored without a sort
            // column.
            p.OrdenDesc = p.Orden is null ? null : desc;
        }, ct);

    /// <summary>
    /// Keeps `Vista` and clears only columns and order. With no saved row nothing is created.
    /// </summary>
    public async Task RestablecerAsync(int usuarioId, string pagina, CancellationToken ct)
    {
        var p = await _db.PreferenciasTabla
            .FirstOrDefaultAsync(x => x.UsuarioId == usuarioId && x.Pagina == pagina, ct);

        if (p is null)
            return;

        p.ColumnasExtra = null;
        p.ColumnasOcultas = null;
        p.Orden = null;
        p.OrdenDesc = null;
        p.ActualizadoUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
    }

    private async Task GuardarAsync(
        int usuarioId,
        string pagina,
        Action<PreferenciaTabla> aplicar,
        CancellationToken ct)
    {
        // Loaded with tracking so the changes made by `aplicar` are saved by `SaveChanges`.
        var registro = await _db.PreferenciasTabla
            .FirstOrDefaultAsync(x => x.UsuarioId == usuarioId && x.Pagina == pagina, ct);

        if (registro is null)
        {
            // The first save for a user and page creates the row, which is keyed by both.
            registro = new PreferenciaTabla { UsuarioId = usuarioId, Pagina = pagina };
            _db.PreferenciasTabla.Add(registro);
        }

        aplicar(registro);
        registro.ActualizadoUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Une las claves con coma, recortadas, sin vacías ni repetidas. Si no queda
    /// ninguna el resultado es <c>null</c>.
    /// </summary>
    private static string? Unir(IEnumerable<string> claves)
    {
        // Keys containing a comma are dropped because the comma is the separator and `Partir`
        // would split them. Example: `[" a ", "a", "", "b,c"]` gives `"a"`.
        var limpias = claves
            .Select(c => c.Trim())
            .Where(c => c.Length > 0 && !c.Contains(','))
            .Distinct()
            .ToList();

        return limpias.Count == 0 ? null : string.Join(',', limpias);
    }

    /// <summary>
    /// The inverse of `Unir`. Null or blank gives an empty list, never null.
    /// </summary>
    private static IReadOnlyList<string> Partir(string? texto)
        => string.IsNullOrWhiteSpace(texto)
            ? []
            : texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
