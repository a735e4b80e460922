namespace DescargaXML.Core.Reportes;

/// <summary>Qué lado de los CFDI se pide respecto a la empresa; Todos no filtra.</summary>
public enum SentidoFiltro
{
    Todos,
    Emitidas,
    Recibidas,
}
