using System.Diagnostics;
using System.IO;
using System.Windows;
using DescargaXML.Instalador.Ventana.Base;
using Microsoft.Win32;

namespace DescargaXML.Instalador.Ventana.Vistas;

public partial class VentanaAsistente : Window
{
    public VentanaAsistente()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Los diálogos de Windows y la ventana de la desinstalación, detrás de una interfaz: así el asistente
/// se sigue probando solo, sin una ventana abierta, y la decisión de qué abrir queda en un solo lugar.
/// </summary>
public sealed class ServiciosVentanaWpf : IServiciosVentana
{
    private readonly System.Windows.Window _ventana;

    public ServiciosVentanaWpf(System.Windows.Window ventana)
    {
        _ventana = ventana;
    }

    /// <summary>
    /// BeginInvoke queues the action and returns at once, so a caller on a worker thread never
    /// waits for the UI thread.
    /// </summary>
    public void EnUi(Action accion) => _ventana.Dispatcher.BeginInvoke(accion);

    /// <summary>
    /// No is the default button, so pressing Enter never confirms.
    /// </summary>
    public bool Confirmar(string pregunta)
        => MessageBox.Show(_ventana, pregunta, "Control Agent",
               MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
           == MessageBoxResult.Yes;

    public bool Copiar(string texto)
    {
        // El portapapeles lo puede tener trabado otra app: nunca tira el error de la pantalla.
        try
        {
            Clipboard.SetText(texto);
            return true;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    public string? ElegirArchivoGuardar(string nombreSugerido)
    {
        var dialogo = new SaveFileDialog
        {
            FileName = nombreSugerido,
            Filter = "Texto (*.txt)|*.txt",
            Title = "Guardar la llave maestra",
        };
        return dialogo.ShowDialog(_ventana) == true ? dialogo.FileName : null;
    }

    public string? ElegirCarpeta(string? inicial)
    {
        var dialogo = new OpenFolderDialog { Title = "Elige la carpeta" };
        // With a null or missing folder, the dialog keeps its own starting folder instead of
        // failing.
        if (Directory.Exists(inicial)) dialogo.InitialDirectory = inicial;
        return dialogo.ShowDialog(_ventana) == true ? dialogo.FolderName : null;
    }

    public void AbrirDesinstalacion(string sitio)
    {
        // The uninstall runs as a separate process of this same executable, with the site passed
        // as its own argument. ArgumentList quotes the site if it has spaces.
        var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        info.ArgumentList.Add("--desinstalar");
        info.ArgumentList.Add("--sitio");
        info.ArgumentList.Add(sitio);
        Process.Start(info);
    }

    public void AbrirUrl(string url)
    {
        // Opening a URL needs UseShellExecute so Windows hands it to the default browser. If no
        // handler opens it, the address is shown for manual use.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(_ventana, "Windows no pudo abrir el navegador. Abre esta dirección a mano:\n"
                                      + url, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
