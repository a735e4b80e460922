using System.Windows;
using System.Windows.Controls;

namespace DescargaXML.Instalador.Ventana.Vistas;

/// <summary>
/// Convierte texto no vacío o colección con elementos en <see cref="Visibility.Visible"/>, y
/// lo demás en <see cref="Visibility.Collapsed"/>. Sirve para mostrar un aviso solo cuando
/// tiene algo que decir.
/// </summary>
public sealed class NuloAVisibilidad : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// An empty string or empty ICollection is collapsed. Whitespace is Visible. An IEnumerable
    /// that is not an ICollection is always Visible.
    /// </summary>
    public object Convert(object valor, Type tipo, object parametro, System.Globalization.CultureInfo cultura) =>
        valor switch
        {
            null => Visibility.Collapsed,
            string texto when texto.Length == 0 => Visibility.Collapsed,
            System.Collections.ICollection conjunto when conjunto.Count == 0 => Visibility.Collapsed,
            _ => Visibility.Visible,
        };

    /// <summary>
    /// One-way only. A two-way binding through this converter throws.
    /// </summary>
    public object ConvertBack(object valor, Type tipo, object parametro, System.Globalization.CultureInfo cultura) =>
        throw new System.NotSupportedException();
}
