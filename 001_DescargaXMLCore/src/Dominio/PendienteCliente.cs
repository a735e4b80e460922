namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un pendiente que el despacho le estima al cliente. Su dueño es la
/// <b>EMPRESA</b>, no el usuario en sesión — otros usuarios ven los mismos pendientes y el
/// mismo estado. Resuelto no se borra en silencio: se muestra como <i>Hecho</i>.
/// </summary>
public class PendienteCliente
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>
    /// Decides how Periodo reads. Periodo 3 is March for a monthly pendiente but the third bimestre
    /// for a bimonthly one.
    /// </summary>
    public TipoPendiente Tipo { get; set; }

    /// <summary>
    /// Ejercicio en el que se estima <see cref="Tipo"/>.
    /// </summary>
    public int? Ejercicio { get; set; }

    /// <summary>
    /// Periodo — mes en mensuales, bimestre 1..6 en bimestrales; nulo en anuales.
    /// </summary>
    public int? Periodo { get; set; }

    /// <summary>
    /// El motivo del pendiente. Se actualiza al re-evaluar.
    /// </summary>
    public string Motivo { get; set; } = "";

    /// <summary>
    /// Qué tan urgente es el pendiente; el vencimiento va en <see cref="Vencimiento"/>.
    /// </summary>
    public SeveridadPendiente Severidad { get; set; }

    /// <summary>
    /// El día del hito — nulo en los que no lo tienen.
    /// </summary>
    public DateOnly? Vencimiento { get; set; }

    /// <summary>Pospuesto hasta esta fecha.</summary>
    public DateOnly? PospuestoHasta { get; set; }

    public System.DateTime PrimeraVezUtc { get; set; }

    /// <summary>
    /// UltimaVezVistoUtc moves forward while PrimeraVezUtc keeps the first time the pendiente
    /// appeared.
    /// </summary>
    public System.DateTime UltimaVezVistoUtc { get; set; }

    /// <summary>Nulo si no se ha resuelto.</summary>
    public int? ResueltoPorUsuarioId { get; set; }

    public DateTime? ResueltoUtc { get; set; }

    public DateTime? CerradoUtc { get; set; }

    /// <summary>Estado actual — <see cref="EstadoPendiente.Hecho"/> es resuelto.</summary>
    public EstadoPendiente Estado { get; set; } = EstadoPendiente.Abierto;

    /// <summary>Clave estable del pendiente (ej. <c>IVAPagarBimestral-{base}-{ejercicio}-{bimestre}</c>).</summary>
    public string Clave { get; set; } = "";

    public string? Titulo { get; set; }

    public string Enlace { get; set; } = "";

    /// <summary>Qué regla recurrente lo dio de alta.</summary>
    public int? RecurrenteId { get; set; }
    /// <summary>
    /// Null for pendientes not raised by a recurring rule.
    /// </summary>
    public RecurrenteDespacho? Recurrente { get; set; }

    /// <summary>
    /// Quién lo atiende, a nivel de pendiente — el default de la
    /// empresa es <see cref="Empresa.ResponsableId"/>.
    /// </summary>
    public int? ResponsableId { get; set; }

    /// <summary>
    /// If ResponsableId is null, the company's ResponsableId applies. If that is also null, the
    /// Administración handles it.
    /// </summary>
    public Usuario? Responsable { get; set; }

    public List<ActividadPendiente> Actividades { get; set; } = new();

    public List<HoraPendiente> Horas { get; set; } = new();
}

/// <summary>Un renglón de actividad del pendiente, con quién y cuándo.</summary>
public class ActividadPendiente
{
    public int Id { get; set; }

    public int PendienteClienteId { get; set; }
    public PendienteCliente Pendiente { get; set; } = null!;

    public string Texto { get; set; } = "";

    public DateTime FechaUtc { get; set; }

    public int? UsuarioId { get; set; }
    /// <summary>
    /// The name is stored beside UsuarioId, so the entry still says who acted even without the user
    /// row.
    /// </summary>
    public string? NombreUsuario { get; set; }

    public TipoActividadPendiente Tipo { get; set; }

    public OrigenActividad Origen { get; set; }
}
