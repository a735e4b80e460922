namespace DescargaXML.Instalador;

/// <summary>
/// Each member matches one command-line switch. Ventana is also the default with no arguments.
/// </summary>
public enum ModoArranque
{
    /// <summary>Sin argumentos o con <c>--ventana</c>: asistente gráfico.</summary>
    Ventana,
    /// <summary>Con <c>--consola</c>: menú numérico de siempre.</summary>
    Consola,
    /// <summary>Con <c>--adoptar</c>: toma posesión de una base que ya está poblada.</summary>
    Adoptar,
    /// <summary>Con <c>--desinstalar</c>: lee el sitio del equipo y quita solo esa instalación.</summary>
    Desinstalar
}
