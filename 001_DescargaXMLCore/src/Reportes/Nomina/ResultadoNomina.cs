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

    /// <summary>Los grupos de régimen presentes, en el orden en que vienen los empleados.</summary>
    public IReadOnlyList<string> Grupos => PorEmpleado.Select(e => e.Grupo).Distinct().ToList();

    /// <summary>Totales de los empleados de un grupo.</summary>
    public ResumenNomina SubtotalGrupo(string grupo) =>
        ResumenNomina.Sumar(PorEmpleado.Where(e => e.Grupo == grupo).Select(e => e.Resumen));
}
