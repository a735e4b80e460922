namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un acuse del portal de contabilidad electrónica.
/// <see cref="Tipo"/> = <b>Envio</b>: la plantilla SOAP firmada que se selló al enviar un
/// lote, bajada del portal.
/// <see cref="Tipo"/> = <b>Relacion</b>: el XML «Acuse de la Relación de Envíos» que el SAT deposita,
/// y del que se toma el sello.
/// <para>
/// Se carga en dos tiempos: los datos se guardan al bajarlos; los PDF esperan en
/// <see cref="PdfPorGuardar"/> si el cliente no tiene carpeta de destino, y
/// <see cref="ArchivoId"/> queda en nulo hasta que se acomodan.
/// </para>
/// </summary>
public class AcuseContabilidad
{
    public int Id { get; set; }

    public int EnvioContabilidadId { get; set; }
    public EnvioContabilidad Envio { get; set; } = null!;

    public TipoAcuseContabilidad Tipo { get; set; }

    /// <summary>
    /// El estatus que declara este archivo. Es lo que le corrige al lote: si el portal mostraba
    /// «Aceptado corrigiendo» porque el acuse todavía no se bajaba, al bajarlo el lote pasa a
    /// Aceptado o Rechazado.
    /// </summary>
    public EstatusEnvioContabilidad EstatusAlBajar { get; set; }

    /// <summary>
    /// PDF bytes are parked here while the company has no destination folder. Rows with a null
    /// ArchivoId are the ones still waiting.
    /// </summary>
    public byte[]? PdfPorGuardar { get; set; }

    /// <summary>
    /// En <c>null</c> hasta que el PDF llega a su sitio final.
    /// </summary>
    public int? ArchivoId { get; set; }
    public ArchivoAlmacen? Archivo { get; set; }

    /// <summary>
    /// Stored as an int, so the recorded size tops out at int.MaxValue bytes, about 2 GB.
    /// </summary>
    public int TamanoBytes { get; set; }

    public DateTime DescargadoUtc { get; set; }
}
