namespace DescargaXML.Core.Dominio;

/// <summary>Un respaldo pedido a mano (o antes de eliminar una empresa): la base y, si se pide, el almacén.</summary>
public class RespaldoManual
{
    public int Id { get; set; }
    public string SolicitadoPor { get; set; } = "";
    public DateTime SolicitadoUtc { get; set; }
    public bool IncluyeAlmacen { get; set; }
    public string? Motivo { get; set; }
    public bool ExentoDeLimpieza { get; set; }

    public EstadoRespaldo Estado { get; set; }
    public string? JobId { get; set; }
    public string? Paso { get; set; }
    public string? Error { get; set; }

    public string? ArchivoBase { get; set; }
    public long? TamanoBase { get; set; }
    public string? ArchivoAlmacen { get; set; }
    public long? TamanoAlmacen { get; set; }
    public DateTime? CreadoUtc { get; set; }
}
