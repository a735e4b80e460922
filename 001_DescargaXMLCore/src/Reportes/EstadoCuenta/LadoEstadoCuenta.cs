namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>Lado del estado de cuenta: clientes (la empresa emite) o proveedores (la empresa recibe).</summary>
public enum LadoEstadoCuenta
{
    Clientes,
    Proveedores
}
