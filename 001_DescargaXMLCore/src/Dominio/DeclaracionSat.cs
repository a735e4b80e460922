namespace DescargaXML.Core.Dominio;

/// <summary>
/// A filed return of a company. NumeroOperacion identifies it within its Familia, while
/// TipoDeclaracion is only the displayed code.
/// </summary>
public class DeclaracionSat
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public FamiliaDeclaracion Familia { get; set; }
    /// <summary>Número de operación SAT (identificador lógico de la familia).</summary>
    public string NumeroOperacion { get; set; } = "";
    /// <summary>Código SAT que se muestra en pantalla, p. ej. 106-Presentacion de DIOT.</summary>
    public string TipoDeclaracion { get; set; } = "";
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public DateTime FechaPresentacion { get; set; }
    public decimal ImporteACargo { get; set; }
    public string? LineaCaptura { get; set; }
    public EstadoPagoDeclaracion EstadoPago { get; set; }
    public string? EstatusSat { get; set; }
    /// <summary>Aviso de documentos complementarios. Nulo si no hay aviso.</summary>
    public string? AvisoDocumentos { get; set; }
    /// <summary>Estado de la lectura del reporte de ingresos.</summary>
    public EstadoIngresosDeclaracion IngresosLeidos { get; set; }
    /// <summary>Cuándo se completó la lectura.</summary>
    public DateTime? IngresosLeidosUtc { get; set; }
    /// <summary>Motivo del resultado cuando la lectura no fue completa.</summary>
    public string? IngresosMotivo { get; set; }
    /// <summary>Versión del lector que leyó el reporte de ingresos.</summary>
    public int? IngresosLectorVersion { get; set; }
    /// <summary>Datos del reporte de ingresos.</summary>
    public List<IngresoDeclaracion> Ingresos { get; set; } = [];

    /// <summary>
    /// Defaults to Automatico, so a record created without setting Origen counts as automatic.
    /// </summary>
    public OrigenLote Origen { get; set; } = OrigenLote.Automatico;
    /// <summary>
    /// PrimeraVezUtc marks when the return was first stored. ActualizadaUtc marks the latest
    /// update.
    /// </summary>
    public DateTime PrimeraVezUtc { get; set; }
    public DateTime ActualizadaUtc { get; set; }

    public List<DocumentoDeclaracion> Documentos { get; set; } = [];
}

/// <summary>
/// A document attached to a return. TamanoBytes and ArchivoId remain after PdfPorGuardar is
/// cleared, so the size stays known.
/// </summary>
public class DocumentoDeclaracion
{
    public int Id { get; set; }
    public int DeclaracionSatId { get; set; }
    public DeclaracionSat? DeclaracionSat { get; set; }
    public TipoDocumentoDeclaracion TipoDocumento { get; set; }
    /// <summary>Sólo en memoria; al guardar el almacén deja el archivo
    /// en disco y limpia este campo.</summary>
    public byte[]? PdfPorGuardar { get; set; }
    public int? ArchivoId { get; set; }
    public ArchivoAlmacen? Archivo { get; set; }
    public int TamanoBytes { get; set; }
    public DateTime DescargadoUtc { get; set; }
}
