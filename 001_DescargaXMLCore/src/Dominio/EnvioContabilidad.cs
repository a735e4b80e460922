namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un envío de contabilidad electrónica: electrónica que el contador despacha con el cliente
/// (Anexo 24) y que el SAT recibe. Su dueño es la <b>EMPRESA</b>, no el usuario en sesión — el
/// envío vive por los mismos puntos por los que se buscan y se comparten las empresas. El <b>mes
/// del lote</b> es la <b>fecha de recepción</b>.
/// </summary>
public class EnvioContabilidad
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    /// <summary>
    /// Required navigation. null! only silences the compiler, so this is null on an instance EF has
    /// not loaded.
    /// </summary>
    public Empresa Empresa { get; set; } = null!;

    public int Ejercicio { get; set; }

    /// <remarks>Periódicos: mes de 1 a 12. De balanza: mayo (<c>5</c>), octubre (<c>10</c>) o enero (<c>13</c>).</remarks>
    public int Periodo { get; set; }

    /// <summary>
    /// Periodo is read against this. Only 1 to 12 is valid for periodic files, and only 5, 10 or 13
    /// for balanza files, so 13 is a code and not a month.
    /// </summary>
    public TipoArchivoContabilidad TipoArchivo { get; set; }

    /// <summary>Envío ordinario, complementario o extemporáneo (XML <c>TipoEnvio</c>).</summary>
    public string TipoEnvio { get; set; } = null!;

    /// <summary>Fecha de recepción — el XML <c>Fecha</c>. Es la que decide el mes del lote.</summary>
    public DateTime FechaRecepcion { get; set; }

    /// <summary>
    /// The interpreted status, which the acuses correct. The SAT wording stays apart in
    /// EstatusTexto so it is never rewritten.
    /// </summary>
    public EstatusEnvioContabilidad Estatus { get; set; }

    /// <summary>
    /// El estatus tal como el SAT lo dice (<c>AceptadoCorrigiendo</c>, <c>Bloqueada</c>…), tal cual —
    /// texto de entrada, se muestra y se filtra pero no se interpreta.
    /// </summary>
    public string? EstatusTexto { get; set; }

    /// <summary>Folio del SAT (<c>FolioCtaElec</c>) sobre el que se reporta; se toma de la respuesta de envío.</summary>
    public string Folio { get; set; } = "";

    /// <summary>
    /// Motivo del rechazo o del bloqueo — el texto que pudo mostrar el portal, tal cual.
    /// </summary>
    public string Motivo { get; set; } = "";

    /// <summary>Cómo se conoció el lote. <c>Manual</c>: el operador lo capturó; sus datos no se toman del portal.</summary>
    public OrigenLote Origen { get; set; } = OrigenLote.Automatico;

    /// <summary>Nombre del archivo que se envió. Alimenta el triple filtro del
    /// emparejamiento automático de un acuse del SAT con su lote.</summary>
    public string NombreArchivo { get; set; } = "";

    /// <summary>La primera vez que el lote se conoció (UTC).</summary>
    public DateTime PrimeraVezUtc { get; set; }

    /// <summary>
    /// Changes on every update, while PrimeraVezUtc keeps the first sighting.
    /// </summary>
    public DateTime ActualizadoUtc { get; set; }

    /// <summary>
    /// Acuses downloaded for this lot. Each can correct Estatus through its EstatusAlBajar.
    /// </summary>
    public List<AcuseContabilidad> Acuses { get; set; } = [];
}
