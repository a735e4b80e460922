/*
 * Per-file row pairing a file name with its detected DatosDocumento, plus an optional company id,
 * a state and an optional message.
 */
namespace DescargaXML.Core.CargaManual;

public sealed class RenglonCarga
{
    public int Indice { get; set; }
    public string NombreArchivo { get; set; } = "";
    public DatosDocumento Datos { get; set; } = new();
    /// <summary>El RFC se leyó del propio documento.</summary>
    public bool RfcLeido { get; set; }
    public int? EmpresaId { get; set; }
    public EstadoRenglonCarga Estado { get; set; }
    public string? Mensaje { get; set; }
}
