namespace DescargaXML.Core.Reportes;

/// <summary>
/// El veredicto que lleva cada CFDI del informe de diferencias.
/// </summary>
public static class EstadoContabilizacion
{
    /// <summary>El CFDI está contabilizado.</summary>
    public const string Contabilizado = "Contabilizado";

    /// <summary>El CFDI no está contabilizado.</summary>
    public const string NoContabilizado = "No contabilizado";

    /// <summary>La empresa no tiene contabilidad con la cual comparar.</summary>
    public const string SinContabilidad = "Sin contabilidad";

    /// <summary>La empresa tiene contabilidad, pero no se pudo leer.</summary>
    public const string NoSeLee = "No se pudo leer";

    /// <summary>El veredicto indica que no hubo contabilidad que leer.</summary>
    public static bool EsSinLectura(string? estado)
        => estado is SinContabilidad or NoSeLee;
}
