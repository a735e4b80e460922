namespace DescargaXML.Core.Dominio;

/// <summary>
/// El formato único de nombrar una empresa: <b>Razón social — RFC</b>, con un guion largo
/// entre espacios.
/// </summary>
public static class EtiquetaEmpresa
{
    /// <summary>El guion largo con un espacio a cada lado.</summary>
    public const string Separador = " — ";

    public static string Nombre(Empresa? empresa)
    {
        if (empresa is null)
        {
            return "";
        }

        var razon = empresa.RazonSocial?.Trim() ?? "";
        var rfc = empresa.Rfc?.Trim() ?? "";

        // RazonSocial "Alfa" and Rfc "ABC123" give "Alfa — ABC123". A blank part drops the
        // separator too. A null company or two blank parts give "".
        return razon.Length == 0 ? rfc
            : rfc.Length == 0 ? razon
            : razon + Separador + rfc;
    }
}
