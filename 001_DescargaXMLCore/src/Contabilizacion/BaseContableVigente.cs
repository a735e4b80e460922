using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Resuelve la base contable pedida contra las vigentes de la empresa.
/// </summary>
internal static class BaseContableVigente
{
    /// <summary>La base pedida tal como figura entre las vigentes; nulo si la empresa no usa ADD,
    /// el nombre no es válido o no está entre las vigentes.</summary>
    public static async Task<string?> ResolverAsync(IBasesContablesEmpresa bases, Empresa empresa,
        string? baseContable, CancellationToken ct)
    {
        var pedida = baseContable?.Trim();
        // Rejected requests return before the current bases are fetched.
        if (!empresa.TieneAdd || !NombreBaseContable.EsValido(pedida)) return null;

        var vigentes = await bases.ObtenerAsync(empresa, ct, false);
        // The match ignores case but returns the stored spelling, so callers use the ledger's own
        // name.
        return vigentes.Vigentes.FirstOrDefault(v =>
            string.Equals(v, pedida, StringComparison.OrdinalIgnoreCase));
    }
}
