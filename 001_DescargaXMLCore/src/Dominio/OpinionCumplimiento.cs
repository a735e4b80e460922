namespace DescargaXML.Core.Dominio;

/// <summary>
/// La opinión de cumplimiento de obligaciones de una empresa, del SAT o del INFONAVIT.
/// </summary>
public class OpinionCumplimiento
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>
    /// Del SAT o del INFONAVIT.
    /// </summary>
    public InstitucionOpinion Institucion { get; set; } = InstitucionOpinion.Sat;

    /// <summary>
    /// Institucion defaults to Sat, so INFONAVIT opinions must set it explicitly.
    /// </summary>
    public int Ejercicio { get; set; }

    /// <summary>Lo que el SAT regresó, en sus palabras — nunca alterado.</summary>
    public string EstatusSat { get; set; } = "";

    public string ValorSat { get; set; } = "";

    /// <summary>
    /// Kept apart from EstatusSat and ValorSat so the SAT text stays exactly as received.
    /// </summary>
    public SentidoOpinion Sentido { get; set; }

    public int Mes { get; set; }

    public string? Folio { get; set; }

    public DateTime DescargadaUtc { get; set; }

    public OrigenLote Origen { get; set; }

    /// <summary>
    /// El PDF se queda aquí mientras no se pueda acomodar (empresa sin carpeta de destino).
    /// </summary>
    public byte[]? PdfPorGuardar { get; set; }

    /// <summary>En <c>null</c> hasta que el PDF llega a su sitio final.</summary>
    public int? ArchivoId { get; set; }
    /// <summary>
    /// Same two-step storage as AcuseContabilidad. A null ArchivoId means the PDF is still in
    /// PdfPorGuardar.
    /// </summary>
    public ArchivoAlmacen? Archivo { get; set; }

    /// <summary>
    /// An int, so the recorded size stops at about 2 GB.
    /// </summary>
    public int TamanoBytes { get; set; }
}
