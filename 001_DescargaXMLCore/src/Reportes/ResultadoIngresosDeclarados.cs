namespace DescargaXML.Core.Reportes;

/// <summary>Ingresos declarados de un ejercicio contra los CFDI, mes por mes.</summary>
public sealed record ResultadoIngresosDeclarados(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    int Ejercicio,
    IReadOnlyList<MesIngresos> Meses,
    IReadOnlyList<string> ConceptosDisminuir,
    IReadOnlyList<string> ConceptosAdicionales)
{
    /// <summary>Cómo quedó cada mes con nominales que no coinciden; null hasta resolverlas.</summary>
    public IReadOnlyList<ResolucionMes>? Resoluciones { get; init; }
}
