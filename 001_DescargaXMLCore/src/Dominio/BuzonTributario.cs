namespace DescargaXML.Core.Dominio;

/// <summary>
/// Una fila por notificación del Buzón Tributario.
/// </summary>
public class NotificacionBuzon
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    public string Folio { get; set; } = string.Empty;
    public string Autoridad { get; set; } = string.Empty;
    public string Acto { get; set; } = string.Empty;

    public DateOnly FechaNotificacion { get; set; }

    /// <summary>Solo la trae la revisión detallada; la bandeja no la necesita y aquí va null.</summary>
    public DateOnly? FechaSurteEfectos { get; set; }

    /// <summary>Solo la trae la revisión detallada; la bandeja no la necesita y aquí va null.</summary>
    public DateOnly? FechaAviso { get; set; }

    /// <summary>
    /// Each of the three documents has its own nullable navigation and key, so a notification can
    /// exist without any stored file.
    /// </summary>
    public ArchivoAlmacen? ArchivoAviso { get; set; }
    public int? ArchivoAvisoId { get; set; }
    public ArchivoAlmacen? ArchivoActo { get; set; }
    public int? ArchivoActoId { get; set; }
    public ArchivoAlmacen? ArchivoAcuse { get; set; }
    public int? ArchivoAcuseId { get; set; }

    /// <summary>PDF descargados que todavía falta guardar en el almacén.</summary>
    public byte[]? PdfAvisoPorGuardar { get; set; }
    /// <summary>
    /// These hold raw bytes on the row itself, one per document, matching the Archivo*Id of the
    /// same document.
    /// </summary>
    public byte[]? PdfActoPorGuardar { get; set; }
    public byte[]? PdfAcusePorGuardar { get; set; }

    /// <summary>
    /// This defaults to true, so a new notification generates a pending item unless it is turned
    /// off explicitly.
    /// </summary>
    public bool GeneraPendiente { get; set; } = true;

    public DateTime DescargadaUtc { get; set; }
}

/// <summary>
/// Una notificación del Buzón Tributario que todavía no se abre, con su folio, autoridad y acto.
/// </summary>
public class NotificacionPorAbrirBuzon
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    public string Folio { get; set; } = string.Empty;
    public string Autoridad { get; set; } = string.Empty;
    public string Acto { get; set; } = string.Empty;
    /// <summary>
    /// This is nullable here, while NotificacionBuzon always carries its FechaNotificacion.
    /// </summary>
    public DateOnly? FechaAviso { get; set; }

    /// <summary>Última vez que la vio la revisión.</summary>
    public DateTime VistaUltimaVezUtc { get; set; }
}

/// <summary>
/// Un comunicado "Solicitud de Cancelación" del SAT, con la fecha en que vence.
/// </summary>
public class SolicitudCancelacionBuzon
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    public string IdComunicado { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public DateTime FechaSolicitud { get; set; }
    /// <summary>
    /// Vencimiento keeps only the date, while FechaSolicitud also keeps the time.
    /// </summary>
    public DateOnly Vencimiento { get; set; }
    public DateTime DetectadaUtc { get; set; }
}

/// <summary>
/// Los comunicados del SAT que no son el aviso de notificación ni solicitud de cancelación: se
/// guardan tal cual vienen.
/// </summary>
public class ComunicadoBuzon
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    public string IdComunicado { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Asunto { get; set; } = string.Empty;
    public string Cuerpo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// This is the read status at the SAT, and it is independent of GeneraPendiente.
    /// </summary>
    public bool LeidoEnSat { get; set; }

    /// <summary>
    /// This defaults to true, the same as NotificacionBuzon.
    /// </summary>
    public bool GeneraPendiente { get; set; } = true;

    public DateTime DetectadoUtc { get; set; }
}
