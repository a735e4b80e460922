using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>El resultado de mirar una base: quién es y en qué estado quedó. Aquí vive también la razón por la que no se usa.</summary>
public sealed record BaseContableRevisada(
    string Alias,
    EstadoBaseContable Estado,
    bool EsDelAdd,
    string? GuidDslRegistrado,
    string? GuidDslVisto,
    string? RfcVisto,
    string? Nombre);

/// <summary>Todo lo que la app sabe que tiene una empresa: sus bases conocidas, como criterio para contarlas y vigilarlas. No conecta ni consulta nada.</summary>
public sealed record BasesDeEmpresa(IReadOnlyList<BaseContableRevisada> Bases)
{
    public IReadOnlyList<string> Vigentes => Bases
        .Where(b => b.Estado == EstadoBaseContable.Vigente)
        .Select(b => b.Alias)
        .ToList();

    public int NoVigentes => Bases.Count(b => b.Estado != EstadoBaseContable.Vigente);

    public static readonly BasesDeEmpresa Ninguna = new(Array.Empty<BaseContableRevisada>());
}
