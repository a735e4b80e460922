namespace Pelterio.Actualizaciones.Cliente.Contrato;

public static class Preservados
{
    /// <summary>
    /// Matched case-insensitively, so a first segment like "Logs" or "ALMACEN" is rejected as well.
    /// </summary>
    public static readonly IReadOnlySet<string> Nombres =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "instalacion.json",
            "almacen",
            "exportaciones-temp",
            "cargas-temp",
            "logs",
        };

    // Decide si un primer segmento del manifiesto pertenece al cliente y no
    // puede venir del paquete.
    public static bool EsPreservado(string nombre) => Nombres.Contains(nombre);
}
