using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Aviso de una Base Contable revisada de una empresa que no está vigente.
/// La app sólo avisa y no toca ni borra la revisión.
/// </summary>
/// <param name="EmpresaId">Empresa a la que pertenece.</param>
/// <param name="Empresa">Razón social, o el RFC si no la hay, para el aviso.</param>
/// <param name="Alias">La Base revisada de que se trata.</param>
/// <param name="Estado">El estado de la Base.</param>
public sealed record AvisoBaseContable(
    int EmpresaId,
    string Empresa,
    string Alias,
    EstadoBaseContable Estado)
{
    /// <summary>Los avisos de las Bases no vigentes de una empresa.</summary>
    /// <param name="empresa">La empresa, para el RFC y la razón social del aviso.</param>
    /// <param name="bases">Sus Bases ya leídas.</param>
    public static IReadOnlyList<AvisoBaseContable> De(Empresa empresa, BasesDeEmpresa bases)
    {
        // A blank or whitespace-only razón social falls back to the RFC.
        var nombre = string.IsNullOrWhiteSpace(empresa.RazonSocial) ? empresa.Rfc : empresa.RazonSocial;
        // Every state other than Vigente yields a warning. If all Bases are vigent, the list is
        // empty.
        return bases.Bases
            .Where(b => b.Estado != EstadoBaseContable.Vigente)
            .Select(b => new AvisoBaseContable(empresa.Id, nombre, b.Alias, b.Estado))
            .ToList();
    }
}
