namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Lo que una pantalla necesita del aparato alrededor y que no pertenece a ninguna.
/// </summary>
/// <remarks>
/// Por aquí entran el hilo de la interfaz, los diálogos y el portapapeles: en las
/// pruebas se sustituyen por registros y no se levanta ninguna ventana.
/// </remarks>
public interface IServiciosVentana
{
    /// <summary>
    /// Runs the action on the UI thread. Bound state changed from background work goes through
    /// here.
    /// </summary>
    void EnUi(Action accion);
    bool Confirmar(string pregunta);
    bool Copiar(string texto);
    string? ElegirArchivoGuardar(string nombreSugerido);
    /// <param name="inicial">Con lo que se abre: la carpeta actual del campo.</param>
    string? ElegirCarpeta(string inicial);
    void AbrirUrl(string url);
    /// <summary>Desde la entrada de «Programas y características», para que abrirla no sea a ciegas.</summary>
    void AbrirDesinstalacion(string sitio);
}
