namespace DescargaXML.Core.Reportes;

/// <summary>De dónde salen los UUID de un movimiento del auxiliar.</summary>
public enum OrigenUuidMovimiento
{
    Ninguno,
    PorGuidDetalle,
    PorPoliza
}
