namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// El servicio de actualizaciones: con qué nombres se da de alta y cómo se ve
/// en Servicios. Son parte del producto, no una respuesta del usuario.
/// </summary>
public sealed record ServicioWindows(string Nombre, string NombreVisible, string Descripcion, string Ejecutable)
{
    /// <summary>
    /// Los argumentos para darlo de alta: inicio automático retrasado, corriendo
    /// como SYSTEM y con el nombre que se muestra en Servicios. La ruta del
    /// ejecutable va entre comillas.
    /// </summary>
    public IReadOnlyList<string> ArgumentosConfiguracion() =>
    [
        "binPath=", "\"" + Ejecutable + "\"",
        "start=", "delayed-auto",
        "obj=", "LocalSystem",
        "DisplayName=", NombreVisible
    ];

    /// <summary>
    /// Qué hacer cuando se cae: reiniciarlo al minuto, hasta tres veces, y
    /// olvidar las caídas al cabo de un día.
    /// </summary>
    public static IReadOnlyList<string> ArgumentosFallas() =>
    [
        "reset=", "86400",
        "actions=", "restart/60000/restart/60000/restart/60000"
    ];

    /// <summary>
    /// Que las acciones de falla valgan también cuando el servicio se detiene
    /// con error, no solo cuando se cae.
    /// </summary>
    public IReadOnlyList<string> ArgumentosIndicadorFallas() => ["failureflag", Nombre, "1"];
}
