/*
 * Holds the current master key string. ToString returns a fixed placeholder so logging or
 * interpolation does not expose the value.
 */
using DescargaXML.Core.Security;

namespace DescargaXML.Web;

public sealed class LlaveMaestraActual
{
    public LlaveMaestraActual(string valor) => Valor = valor;
    public string Valor { get; }
    public override string ToString() => "[llave maestra oculta]";
}
