namespace DescargaXML.Core.Almacen;

/// <summary>Resultado de leer un archivo registrado del almacén, para que la pantalla explique en lugar
/// de mandar una ventana genérica de error</summary>
public enum EstadoLectura
{
    /// <summary>El archivo está en su sitio</summary>
    Ok,
    /// <summary>El archivo se venció y lo limpió la rutina de retención</summary>
    BorradoPorPlazo,
    /// <summary>El archivo debería estar pero ya no está</summary>
    Faltante,
    /// <summary>El archivo no está disponible</summary>
    NoDisponible
}
