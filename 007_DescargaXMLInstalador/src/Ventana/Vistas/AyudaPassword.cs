/*
 * Lets a PasswordBox take part in two-way binding through the attached Texto property. It copies
 * the view model's string into the box and sends the box's typing back through the binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace DescargaXML.Instalador.Ventana.Vistas;

/// <summary>
/// <c>PasswordBox.Password</c> no admite binding, así que el VM observa un
/// <see cref="String"/> común y esta propiedad adjunta lo enlaza con la caja.
/// </summary>
public static class AyudaPassword
{
    public static readonly DependencyProperty TextoProperty = DependencyProperty.RegisterAttached(
        "Texto",
        typeof(string),
        typeof(AyudaPassword),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, AlCambiar));

    /// <summary>
    /// A per-box flag, so the PasswordChanged handler is attached only once however often Texto
    /// changes.
    /// </summary>
    private static readonly DependencyProperty EnganchadoProperty =
        DependencyProperty.RegisterAttached("Enganchado", typeof(bool), typeof(AyudaPassword));

    public static string? GetTexto(DependencyObject d) => (string?)d.GetValue(TextoProperty);

    public static void SetTexto(DependencyObject d, string? valor) => d.SetValue(TextoProperty, valor);

    private static void AlCambiar(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox caja)
        {
            return;
        }

        if (!(bool)caja.GetValue(EnganchadoProperty))
        {
            caja.SetValue(EnganchadoProperty, true);
            // The handler is attached on the first value that arrives from the binding, so typing
            // only flows back after that.
            caja.PasswordChanged += (_, _) => SetTexto(caja, caja.Password);
        }

        string texto = (string?)e.NewValue ?? "";
        // Skips the write when the text already matches, as when the change came from the box's
        // own typing.
        if (caja.Password != texto)
        {
            caja.Password = texto;
        }
    }
}
