namespace DescargaXML.Core.Dominio;

/// <summary>Un RFC y el código asignado en ese paso</summary>
public class GeneracionAltasCodigo
{
    /// <summary>
    /// Child of GeneracionAltas through GeneracionAltasId. There is one row per RFC and code
    /// assigned in that run.
    /// </summary>
    public int Id { get; set; }
    public int GeneracionAltasId { get; set; }
    public GeneracionAltas Generacion { get; set; } = null!;
    public string Rfc { get; set; } = string.Empty;

    /// <summary>MC, PR o AP</summary>
    public string TipoCodigo { get; set; } = string.Empty;

    public string Codigo { get; set; } = string.Empty;

    /// <summary>Si creó el RFC o solo se hizo público</summary>
    public bool CuentaNueva { get; set; }
}
