namespace DescargaXML.Core.Reportes;

/// <summary>Filtro por estatus SAT del CFDI; Todos no filtra.</summary>
public enum EstatusCfdiFiltro
{
    Todos,
    Vigentes,
    Cancelados
}
