using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Datos;

/// <summary>
/// Índice ÚNICO de GuidEmpresaDalriren en Empresas, filtrado para no chocar con el valor
/// por defecto ''.
/// </summary>
public static class IndiceEmpresasAdd
{
    /// <summary>
    /// This must match the index name written inside SqlCrear and SqlQuitar.
    /// </summary>
    public const string Nombre = "IX_Empresas_GuidEmpresaDalriren";
    /// <summary>
    /// If non-empty duplicates exist, the index is not created and no error is raised. Empty values
    /// stay outside the filter, so any number of companies can share it.
    /// </summary>
    public const string SqlCrear = "IF NOT EXISTS (SELECT 1 FROM Empresas WHERE GuidEmpresaDalriren <> '' GROUP BY GuidEmpresaDalriren HAVING COUNT(*) > 1) CREATE UNIQUE INDEX [IX_Empresas_GuidEmpresaDalriren] ON [Empresas] ([GuidEmpresaDalriren]) WHERE [GuidEmpresaDalriren] <> ''";
    /// <summary>
    /// IF EXISTS lets this run again without failing when the index is absent.
    /// </summary>
    public const string SqlQuitar = "DROP INDEX IF EXISTS [IX_Empresas_GuidEmpresaDalriren] ON [Empresas]";

    /// <summary>Empresas con el mismo ADD (sin distinguir mayúsculas): cuentan como 1, no como N.</summary>
    public static Task<int> ContarDuplicadosAsync(AppDbContext db, CancellationToken ct = default)
        => db.Empresas.AsNoTracking().Where(e => e.GuidEmpresaDalriren != "")
            .GroupBy(e => e.GuidEmpresaDalriren.ToLower())
            .Where(g => g.Count() > 1).CountAsync(ct);

    /// <summary>Registra un aviso si hay empresas con el mismo ADD; no detiene nada.</summary>
    public static async Task<int> RegistrarDuplicadosAsync(AppDbContext db, ILogger log, CancellationToken ct = default)
    {
        try
        {
            // This counts groups, not companies, and ignores case. Three companies sharing one
            // value and two sharing another give 2, and "AB" and "ab" fall in one group.
            int n = await ContarDuplicadosAsync(db, ct);
            if (n > 0)
                log.LogWarning("El índice único de ADD por empresa no se creó: {Cantidad} ADD están ligados a más de una empresa. Corrige las empresas con el mismo ADD; mientras tanto la validación del servicio impide nuevos duplicados.", n);
            return n;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // El host NO se detiene: la validación a nivel de aplicación sigue protegiendo.
            log.LogWarning(ex, "No se pudo revisar si hay empresas con el mismo ADD.");
            // Any failure except cancellation reports 0, the same as no duplicates. Cancellation
            // still propagates.
            return 0;
        }
    }
}
