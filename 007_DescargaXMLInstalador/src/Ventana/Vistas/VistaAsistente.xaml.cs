/*
 * Code-behind for the wizard view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DescargaXML.Instalador.Ventana.Vistas;

public partial class VistaAsistente : UserControl
{
    public VistaAsistente()
    {
        InitializeComponent();
    }
}
