using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>Códigos generados dentro de la ventana de exclusión.</summary>
/// <param name="Cuentas">Códigos de cuenta generados en los últimos 30 días.</param>
/// <param name="Personas">Códigos de padrón generados en los últimos 30 días.</param>
public sealed record CodigosRecientesAltas(
    IReadOnlyList<string> Cuentas,
    IReadOnlyList<string> Personas);

/// <summary>
/// Registra los códigos entregados en cada ciclo de consolidación de altas y los
/// recupera dentro de una ventana de 30 días.
/// </summary>
public sealed class RegistroGeneracionesAltas
{
    public const int DiasExclusion = 30;
    public const string PasoCuentas = "cuentas";
    public const string PasoPadron = "padron";
    public const string TipoCuenta = "cuenta";
    public const string TipoPersona = "persona";

    private readonly AppDbContext _db;

    public RegistroGeneracionesAltas(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Guarda una generación y devuelve su Id.</summary>
    public async Task<int> RegistrarAsync(
        int empresaId, int usuarioId, string @base, string paso,
        IEnumerable<CodigoGeneradoAlta> codigos, CancellationToken ct)
    {
        // Only the two step names are accepted; any other value throws before anything is added to
        // the context.
        if (paso is not (PasoCuentas or PasoPadron))
            throw new ArgumentException($"Paso de altas no soportado: {paso}", nameof(paso));

        var generacion = new GeneracionAltas
        {
            EmpresaId = empresaId,
            UsuarioId = usuarioId,
            FechaUtc = DateTime.UtcNow,
            Base = @base,
            Paso = paso,
            Codigos = codigos
                .Select(c => new GeneracionAltasCodigo
                {
                    Rfc = Normalizar(c.Rfc),
                    TipoCodigo = c.TipoCodigo,
                    Codigo = c.Codigo.Trim(),
                    CuentaNueva = c.CuentaNueva
                })
                .Where(c => c.Rfc.Length > 0 && c.Codigo.Length > 0)
                .DistinctBy(c => (c.Rfc, c.TipoCodigo, c.Codigo))
                .ToList()
        };

        _db.GeneracionesAltas.Add(generacion);
        await _db.SaveChangesAsync(ct);
        // The Id is only available here because SaveChangesAsync fills it in.
        return generacion.Id;
    }

    /// <summary>Códigos generados en la base dentro de la ventana de 30 días.</summary>
    public async Task<CodigosRecientesAltas> CodigosRecientesAsync(
        int empresaId, string @base, DateTime ahoraUtc, CancellationToken ct)
    {
        // The lower bound is inclusive, so a generation exactly 30 days old still blocks its
        // codes.
        var desde = ahoraUtc.AddDays(-DiasExclusion);
        var filas = await _db.GeneracionesAltasCodigos
            .Where(c => c.Generacion.EmpresaId == empresaId
                     && c.Generacion.Base == @base
                     && c.Generacion.FechaUtc >= desde)
            .Select(c => new { c.TipoCodigo, c.Codigo })
            .ToListAsync(ct);

        // The same code can come from several generations in the window, hence Distinct.
        var cuentas = filas.Where(c => c.TipoCodigo == TipoCuenta).Select(c => c.Codigo).Distinct().ToList();
        var personas = filas.Where(c => c.TipoCodigo == TipoPersona).Select(c => c.Codigo).Distinct().ToList();
        return new CodigosRecientesAltas(cuentas, personas);
    }

    /// <summary>
    /// Último código generado para una cuenta de un RFC en la generación más reciente.
    /// Null si el RFC nunca se generó.
    /// </summary>
    public async Task<string?> UltimaCuentaDeCuentasAsync(int empresaId, string @base, string rfc, CancellationToken ct)
    {
        // The RFC is normalized the same way as on save, so case and surrounding spaces don't
        // affect the match.
        var rfcN = Normalizar(rfc);
        return await _db.GeneracionesAltasCodigos
            .Where(c => c.Rfc == rfcN
                     && c.TipoCodigo == TipoCuenta
                     && c.Generacion.EmpresaId == empresaId
                     && c.Generacion.Base == @base
                     && c.Generacion.Paso == PasoCuentas)
            .OrderByDescending(c => c.Generacion.FechaUtc)
            .ThenByDescending(c => c.Id)
            .Select(c => c.Codigo)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Cuentas ya generadas para cada RFC en la base, de la generación más reciente
    /// a la más antigua y sin repetir.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> CuentasDeCuentasPorRfcAsync(
        int empresaId, string @base, CancellationToken ct)
    {
        var cuentas = await _db.GeneracionesAltasCodigos
            .Where(c => c.TipoCodigo == TipoCuenta
                     && c.Generacion.EmpresaId == empresaId
                     && c.Generacion.Base == @base
                     && c.Generacion.Paso == PasoCuentas)
            .OrderByDescending(c => c.Generacion.FechaUtc)
            .ThenByDescending(c => c.Id)
            .Select(c => new { c.Rfc, c.Codigo })
            .ToListAsync(ct);

        // Keys are the stored normalized RFCs compared ordinally, so callers must look them up
        // already normalized.
        var porRfc = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var c in cuentas)
        {
            if (!porRfc.TryGetValue(c.Rfc, out var lista))
                porRfc[c.Rfc] = lista = new List<string>();
            // Rows arrive newest first, so skipping repeats keeps each code at its most recent
            // position.
            if (!lista.Contains(c.Codigo, StringComparer.Ordinal))
                lista.Add(c.Codigo);
        }
        return porRfc;
    }

    private static string Normalizar(string rfc) => (rfc ?? string.Empty).Trim().ToUpperInvariant();
}
