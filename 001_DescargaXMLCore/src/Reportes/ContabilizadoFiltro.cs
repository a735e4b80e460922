namespace DescargaXML.Core.Reportes;

/// <summary>Filtro por estado de contabilización; Todos no filtra.</summary>
public enum ContabilizadoFiltro
{
    Todos,
    Si,
    No
}
