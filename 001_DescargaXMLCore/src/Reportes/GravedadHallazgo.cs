namespace DescargaXML.Core.Reportes;

/// <summary>Gravedad de un hallazgo de la revisión contable; los graves van primero.</summary>
public enum GravedadHallazgo
{
    Grave,
    ARevisar
}
