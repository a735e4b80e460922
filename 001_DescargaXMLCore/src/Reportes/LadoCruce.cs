namespace DescargaXML.Core.Reportes;

/// <summary>Lado del auxiliar: clientes (105, 206) o proveedores.</summary>
public enum LadoCruce
{
    Clientes,
    Proveedores
}
