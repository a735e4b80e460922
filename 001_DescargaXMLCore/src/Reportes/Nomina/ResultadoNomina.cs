namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>Las tres vistas del reporte de nómina y sus totales.</summary>
public sealed record ResultadoNomina(
    IReadOnlyList<FilaEmpleadoNomina> PorEmpleado,
    IReadOnlyList<FilaConceptoNomina> PorConcepto,
    IReadOnlyList<FilaDetalleNomina> Detalle,
    ResumenNomina Totales)
{
    /// <summary>Importe de los renglones de una sección ("Percepciones", "Deducciones", "Otros pagos").</summary>
    public decimal TotalSeccion(string seccion) =>
        PorConcepto.Where(c => c.Seccion == seccion).Sum(c => c.Importe);
}
