namespace DescargaXML.Core.Dominio;

/// <summary>Vista, columnas y orden que un usuario dejó en la tabla de una página.</summary>
public class PreferenciaTabla
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public string Pagina { get; set; } = "";
    public string Vista { get; set; } = "";
    public string? ColumnasExtra { get; set; }
    public string? ColumnasOcultas { get; set; }
    public string? Orden { get; set; }
    public bool? OrdenDesc { get; set; }
    public DateTime ActualizadoUtc { get; set; }
}
