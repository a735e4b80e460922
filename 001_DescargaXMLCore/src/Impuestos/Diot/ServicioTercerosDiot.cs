/*
 * Reads and saves the DIOT data captured for a company's suppliers: each supplier's third-party
 * type, its foreign location data, the operation type for each fiscal regime, and one import
 * supplier per company. Reads use untracked queries and turn rows into DatosTerceroDiot records.
 * Each write first validates the change (effects code, trimmed lengths, country in the catalog).
 * It then loads or creates the tracked entity, copies normalized values, stamps the user and the
 * UTC time from the injected clock, and calls SaveChangesAsync. RFCs are trimmed and upper-cased
 * before lookup, so the same supplier typed in different case maps to one row.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>Cambios capturados del tercero.</summary>
public sealed record CambioTerceroDiot(
    TipoTerceroDiot Tipo,
    RegionTasa8? Region,
    string? NumIdFiscal,
    string? NombreExtranjero,
    string? Pais,
    string? Jurisdiccion,
    string EfectosFiscales);

/// <summary>Cambios capturados del proveedor de importación.</summary>
public sealed record CambioProveedorImportacion(
    string NumIdFiscal,
    string Nombre,
    string Pais,
    string? Jurisdiccion,
    string EfectosFiscales);

/// <summary>
/// Los datos DIOT capturados de los proveedores de la empresa.
/// </summary>
public sealed class ServicioTercerosDiot
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Source of every ModificadoUtc stamp written by this service.
    /// </summary>
    private readonly TimeProvider _reloj;

    public ServicioTercerosDiot(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>Los datos capturados por RFC, para resolverlos con <see cref="DeductorTerceroDiot"/>.</summary>
    public async Task<IReadOnlyDictionary<string, DatosTerceroDiot>> CargarAsync(
        int empresaId, CancellationToken ct)
    {
        // The Include loads the operations so the per-regime dictionary below can be built.
        // AsNoTracking is used because nothing read here is saved back.
        var terceros = await _db.TercerosDiot
            .AsNoTracking()
            .Include(t => t.Operaciones)
            .Where(t => t.EmpresaId == empresaId)
            .ToListAsync(ct);

        // ToDictionary throws if two rows share an RFC, or if one supplier has two operations with
        // the same regime.
        return terceros.ToDictionary(
            t => t.Rfc,
            t => new DatosTerceroDiot(
                t.Rfc,
                t.Tipo,
                t.Region,
                t.NumIdFiscal,
                t.NombreExtranjero,
                t.Pais,
                t.Jurisdiccion,
                t.EfectosFiscales,
                t.Operaciones.ToDictionary(o => o.RegimenFiscal, o => o.TipoOperacion)));
    }

    /// <summary>Guarda el tipo de tercero y, si es extranjero, sus datos de ubicación.</summary>
    public async Task GuardarTerceroAsync(
        int empresaId, string rfc, CambioTerceroDiot cambio, int? usuarioId, CancellationToken ct)
    {
        // Only the exact strings "01" or "02" pass; nothing is trimmed, so " 01" is rejected.
        if (cambio.EfectosFiscales is not ("01" or "02"))
            throw new ArgumentException("Efectos fiscales debe ser 01 (sí) o 02 (no).");

        // Largo measures the trimmed value and lets null through, so "  ABC  " counts as 3
        // characters.
        Largo(rfc, 13, "El RFC");
        Largo(cambio.NumIdFiscal, 40, "El número de identificación fiscal");
        Largo(cambio.NombreExtranjero, 300, "El nombre");
        Largo(cambio.Jurisdiccion, 300, "La jurisdicción");

        var extranjero = cambio.Tipo == TipoTerceroDiot.Extranjero;
        // The country is only kept for foreign suppliers. Blank becomes null and skips the catalog
        // check; " usa " becomes "USA" before the lookup.
        var pais = extranjero ? Normal(cambio.Pais)?.ToUpperInvariant() : null;
        if (pais is not null && !CatalogoDiot.Paises.ContainsKey(pais))
            throw new ArgumentException("El país no está en el catálogo del SAT.");

        var tercero = await ObtenerOCrearAsync(empresaId, rfc, ct);
        // Al cambiar el tipo de tercero se borran las operaciones que ya no aplican al nuevo tipo.
        if (tercero.Tipo != cambio.Tipo)
        {
            // Filtering uses the new type, so operations still valid for it survive the change.
            _db.OperacionesTerceroDiot.RemoveRange(
                tercero.Operaciones.Where(o => !CatalogoDiot.OperacionValida(cambio.Tipo, o.TipoOperacion)));
        }

        tercero.Tipo = cambio.Tipo;
        tercero.Region = cambio.Region;
        // Foreign-only fields are cleared for any other type, so switching away from Extranjero
        // erases them.
        tercero.NumIdFiscal = extranjero ? Normal(cambio.NumIdFiscal) : null;
        tercero.NombreExtranjero = extranjero ? Normal(cambio.NombreExtranjero) : null;
        tercero.Pais = pais;
        // The jurisdiction is only stored when the country is "ZZZ"; with any other country, or
        // none, it is discarded.
        tercero.Jurisdiccion = extranjero && pais == "ZZZ"
            ? Normal(cambio.Jurisdiccion) : null;
        tercero.EfectosFiscales = cambio.EfectosFiscales;
        tercero.ModificadoPorId = usuarioId;
        tercero.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;

        // Id 0 marks an entity built by ObtenerOCrearAsync rather than loaded from the database,
        // so it must be added before saving.
        if (tercero.Id == 0)
            _db.TercerosDiot.Add(tercero);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Guarda el tipo de operación de un régimen del proveedor.</summary>
    public async Task GuardarOperacionAsync(
        int empresaId, string rfc, string regimen, string tipoOperacion, int? usuarioId, CancellationToken ct)
    {
        Largo(rfc, 13, "El RFC");
        Largo(regimen, 3, "El régimen fiscal");

        var tercero = await ObtenerOCrearAsync(empresaId, rfc, ct);
        // The check uses the stored type, or the type deduced from the RFC for a new supplier. A
        // different type must therefore be saved through GuardarTerceroAsync first.
        if (!CatalogoDiot.OperacionValida(tercero.Tipo, tipoOperacion))
            throw new ArgumentException(
                $"El tipo de operación {tipoOperacion} no aplica a un {TextosDiot.TipoTercero(tercero.Tipo).ToLowerInvariant()}.");

        // The regime is trimmed but its case is kept; the match below is an exact string
        // comparison on the loaded operations.
        var clave = (regimen ?? "").Trim();
        var operacion = tercero.Operaciones.FirstOrDefault(x => x.RegimenFiscal == clave);
        if (operacion is null)
        {
            operacion = new OperacionTerceroDiot { RegimenFiscal = clave };
            tercero.Operaciones.Add(operacion);
        }
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        operacion.TipoOperacion = tipoOperacion;
        operacion.ModificadoPorId = usuarioId;
        operacion.ModificadoUtc = ahora;
        // Supplier stamps are only set when the row is created here; an existing supplier keeps
        // its earlier ModificadoUtc when only an operation changes.
        if (tercero.Id == 0)
        {
            _db.TercerosDiot.Add(tercero);
            tercero.ModificadoPorId = usuarioId;
            tercero.ModificadoUtc = ahora;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Los datos del proveedor de importación de la empresa, si se registraron.</summary>
    public async Task<DatosTerceroDiot?> CargarProveedorImportacionAsync(int empresaId, CancellationToken ct)
    {
        var proveedor = await _db.ProveedoresImportacionDiot
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId, ct);
        if (proveedor is null) return null;

        // The import supplier is always returned with this fixed RFC, as a foreign third party,
        // with no region and an empty operations dictionary.
        return new DatosTerceroDiot(
            "XEXX010101000",
            TipoTerceroDiot.Extranjero,
            Region: null,
            proveedor.NumIdFiscal,
            proveedor.Nombre,
            proveedor.Pais,
            proveedor.Jurisdiccion,
            proveedor.EfectosFiscales,
            new Dictionary<string, string>());
    }

    /// <summary>Guarda los datos del único proveedor de importación de la empresa.</summary>
    public async Task GuardarProveedorImportacionAsync(
        int empresaId, CambioProveedorImportacion cambio, int? usuarioId, CancellationToken ct)
    {
        if (cambio.EfectosFiscales is not ("01" or "02"))
            throw new ArgumentException("Efectos fiscales debe ser 01 (sí) o 02 (no).");

        Largo(cambio.NumIdFiscal, 40, "El número de identificación fiscal");
        Largo(cambio.Nombre, 300, "El nombre");
        Largo(cambio.Jurisdiccion, 300, "La jurisdicción");
        var pais = Normal(cambio.Pais)?.ToUpperInvariant();
        if (pais is not null && !CatalogoDiot.Paises.ContainsKey(pais))
            throw new ArgumentException("El país no está en el catálogo del SAT.");

        // Tracked query, so the assignments below are saved; if there is no row, a new one is
        // added for the company.
        var proveedor = await _db.ProveedoresImportacionDiot
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId, ct);
        if (proveedor is null)
        {
            proveedor = new ProveedorImportacionDiot { EmpresaId = empresaId };
            _db.ProveedoresImportacionDiot.Add(proveedor);
        }
        proveedor.NumIdFiscal = Normal(cambio.NumIdFiscal);
        proveedor.Nombre = Normal(cambio.Nombre);
        proveedor.Pais = pais;
        // Unlike GuardarTerceroAsync, there is no type condition here. A blank country gives null,
        // which also clears the jurisdiction.
        proveedor.Jurisdiccion = pais == "ZZZ" ? Normal(cambio.Jurisdiccion) : null;
        proveedor.EfectosFiscales = cambio.EfectosFiscales;
        proveedor.ModificadoPorId = usuarioId;
        proveedor.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns either the tracked row with its operations, or an unsaved entity with Id 0 whose
    /// type is deduced from the RFC and whose effects default to "01". Callers must Add that new
    /// entity before saving.
    /// </summary>
    private async Task<TerceroDiot> ObtenerOCrearAsync(int empresaId, string rfc, CancellationToken ct)
    {
        // For example, " abc010101xyz " becomes "ABC010101XYZ". Null or blank input is rejected
        // below.
        var clave = (rfc ?? "").Trim().ToUpperInvariant();
        if (clave.Length == 0)
            throw new ArgumentException("Falta el RFC del proveedor.");

        var tercero = await _db.TercerosDiot
            .Include(x => x.Operaciones)
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId && x.Rfc == clave, ct);
        if (tercero is not null) return tercero;

        return new TerceroDiot
        {
            EmpresaId = empresaId,
            Rfc = clave,
            Tipo = DeductorTerceroDiot.TipoTercero(clave),
            EfectosFiscales = "01",
        };
    }

    /// <summary>
    /// Null and whitespace count as length 0. Only the length is checked; the caller's value is not
    /// trimmed here.
    /// </summary>
    private static void Largo(string? valor, int max, string campo)
    {
        if ((valor ?? "").Trim().Length > max)
            throw new ArgumentException($"{campo} no puede tener más de {max} caracteres.");
    }

    /// <summary>
    /// Turns blank input into null and otherwise trims it, so stored text never carries surrounding
    /// spaces.
    /// </summary>
    private static string? Normal(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
