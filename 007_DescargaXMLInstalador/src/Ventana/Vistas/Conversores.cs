using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DescargaXML.Instalador.Ventana.Vistas;

/// <summary>
/// Any value other than a boxed true, including null or a non-bool, collapses the element.
/// </summary>
public sealed class BoolAVisibilidad : IValueConverter
{
    public object Convert(object? valor, Type tipo, object? parametro, CultureInfo cultura)
        => valor is true ? Visibility.Visible : Visibility.Collapsed;

    public object? ConvertBack(object? valor, Type tipo, object? parametro, CultureInfo cultura) => throw new NotSupportedException();
}

/// <summary>
/// The mirror of BoolAVisibilidad: only a boxed true collapses the element, and null or a non-bool
/// shows it.
/// </summary>
public sealed class BoolInvertidoAVisibilidad : IValueConverter
{
    public object Convert(object? valor, Type tipo, object? parametro, CultureInfo cultura)
        => valor is true ? Visibility.Collapsed : Visibility.Visible;

    public object? ConvertBack(object? valor, Type tipo, object? parametro, CultureInfo cultura) => throw new NotSupportedException();
}

/// <summary>
/// El cartel de “no hay conexión” se ve solo cuando hay un error Y además ya se terminó de probar. Sin
/// este segundo caso el cuadro brincaba con cada tecla que llegara a la caja, antes de que la prueba
/// regresara ni decidiera algo.
/// </summary>
public sealed class ErrorConexionAVisibilidad : IMultiValueConverter
{
    public static readonly ErrorConexionAVisibilidad Instancia = new();

    public object Convert(object?[] valores, Type tipo, object? parametro, CultureInfo cultura)
    {
        // The banner expects exactly two values, with the error text first and the testing flag
        // second. Any other count, a null or empty error, or a non-bool flag hides it.
        var visible = valores is not null && valores.Length == 2
                      && valores[0] is string error && error.Length > 0
                      && valores[1] is bool probando && !probando;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object?[] ConvertBack(object? valor, Type[] tipos, object? parametro, CultureInfo cultura) => throw new NotSupportedException();
}
