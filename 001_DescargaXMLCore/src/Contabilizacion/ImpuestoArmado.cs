using System;

namespace DescargaXML.Core.Contabilizacion
{
    /// <summary>
    /// Representa un impuesto listo para aplicar en una póliza contable
    /// </summary>
    public sealed record ImpuestoArmado(
        string CodigoPersona,
        int Ejercicio,
        int Periodo,
        string CodigoCuenta,
        bool AplicaImpuesto,
        string Serie,
        string Folio,
        string Referencia,
        string Uuid,
        int Origen,
        bool Computable,
        int TipoMovimiento,
        int TipoFactor,
        int Impuesto,
        int ObjetoImpuesto,
        string NombreImpLocal,
        decimal TasaOCuota,
        decimal ImpBase,
        decimal ImpImpuesto,
        decimal ImpTotal,
        bool Desglosado,
        decimal IvaNoAcred,
        decimal AcumulaIetu,
        decimal IetuDeducible,
        Guid GuidMov,
        Guid? GuidMovPadre,
        string ConceptoIva,
        string SubconceptoIva,
        string ClasificadorIva,
        decimal ProporcionDiot,
        int DeducibleDiot);
}
