/*
 * Lists the certificates a company used as issuer on CFDI dated within the last 30 days. It
 * returns one row per certificate number, with its latest expiry and its latest use, most recently
 * used first.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Un certificado con el que la empresa emitió CFDI recientes, con su vencimiento.
/// </summary>
/// <param name="UltimoUsoLocal">Fecha del CFDI más reciente emitido con ese certificado, en hora local.</param>
public sealed record CsdEmpresa(string NumeroCertificado, DateTime VenceUtc, DateTime UltimoUsoLocal);

public sealed class CertificadosCsdEmpresa
{
    public const int DiasUso = 30;

    private readonly AppDbContext _db;

    public CertificadosCsdEmpresa(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<CsdEmpresa>> ObtenerAsync(
        int empresaId, string rfc, DateOnly hoyMexico, CancellationToken ct)
    {
        // With DiasUso 30, the window starts at midnight thirty days before hoyMexico, compared
        // against the local CFDI date.
        var desdeLocal = hoyMexico.AddDays(-DiasUso).ToDateTime(TimeOnly.MinValue);

        // Rows without a certificate number or expiry are skipped. If one number shows several
        // expiries, Max keeps the latest.
        var filas = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId
                     && c.RfcEmisor == rfc
                     && c.Fecha >= desdeLocal
                     && c.NoCertificado != null
                     && c.CertificadoVenceUtc != null)
            .GroupBy(c => c.NoCertificado!)
            .Select(g => new
            {
                Numero = g.Key,
                Vence = g.Max(c => c.CertificadoVenceUtc!.Value),
                Ultimo = g.Max(c => c.Fecha)
            })
            .ToListAsync(ct);

        // The sorting runs in memory, after the grouped query returns.
        return filas
            .OrderByDescending(f => f.Ultimo)
            .Select(f => new CsdEmpresa(f.Numero, f.Vence, f.Ultimo))
            .ToList();
    }
}
