using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// La regla unica de `Estatus` del PanelAdd:
///
///   - `Cancelado` — el CFDI esta cancelado. Gana a los otros dos.
///   - `Timbrado`  — el RFC de la empresa es el RfcEmisor.
///   - `Recibido`  — en cualquier otro caso.
/// </summary>
public static class ReglaEstatusAdd
{
    public const string Timbrado = "Timbrado";
    public const string Recibido = "Recibido";
    public const string Cancelado = "Cancelado";

    public static string Deseado(CfdiDescargado cfdi, Empresa empresa)
    {
        if (cfdi.EsCancelado)
            return Cancelado;

        // The RFC comparison trims and ignores case, so `" abc"` and `"ABC"` count as the same
        // issuer.
        return string.Equals(cfdi.RfcEmisor.Trim(), empresa.Rfc.Trim(), StringComparison.OrdinalIgnoreCase)
            ? Timbrado
            : Recibido;
    }

    /// <summary>
    /// Se escribe si no hay valor actual. Si ya lo hay, solo se sobrescribe para
    /// marcar como cancelado lo que aun no lo esta.
    /// </summary>
    public static bool DebeEscribir(string? actual, string deseado)
    {
        // Whitespace counts as no value.
        if (string.IsNullOrWhiteSpace(actual))
            return true;

        // Timbrado and Recibido never replace each other once written. An existing cancelled value
        // in any letter case is left untouched.
        return deseado == Cancelado
            && !string.Equals(actual.Trim(), Cancelado, StringComparison.OrdinalIgnoreCase);
    }
}
