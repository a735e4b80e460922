namespace DescargaXML.Core.Dominio;

/// <summary>
/// Template for a client's recurring pending task. With the default DiasAnticipacion of 7, a task
/// due on the 17th opens on the 10th.
/// </summary>
public class RecurrenteDespacho
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public string Titulo { get; set; } = "";
    public string? Descripcion { get; set; }
    public SeveridadPendiente Severidad { get; set; } = SeveridadPendiente.Media;
    public FrecuenciaRecurrente Frecuencia { get; set; }
    /// <summary>Para frecuencia semanal — el día en que se genera el pendiente de la semana.</summary>
    public DayOfWeek? DiaSemana { get; set; }
    /// <summary>Para mensual y anual — día del mes.</summary>
    public int? Dia { get; set; }
    /// <summary>Para anual — mes del año en que vence (1..12).</summary>
    public int? MesInicio { get; set; }
    /// <summary>Días de anticipación con que se abre la ventana del pendiente a partir de su vencimiento.</summary>
    public int DiasAnticipacion { get; set; } = 7;
    public bool Activo { get; set; } = true;
    public DateTime CreadoUtc { get; set; }
    public int? CreadoPorUsuarioId { get; set; }
}

/// <summary>
/// Hours logged against a pending task. NombreUsuario is stored alongside UsuarioId.
/// </summary>
public class HoraPendiente
{
    public int Id { get; set; }
    public int PendienteClienteId { get; set; }
    public PendienteCliente? Pendiente { get; set; }
    public int UsuarioId { get; set; }
    public string NombreUsuario { get; set; } = "";
    /// <summary>Día en que se anotaron las horas.</summary>
    public DateOnly Fecha { get; set; }
    /// <summary>
    /// Decimal, so partial hours such as 1.5 can be recorded.
    /// </summary>
    public decimal Horas { get; set; }
    /// <summary>Detalle opcional de qué se hizo.</summary>
    public string? Nota { get; set; }
    public DateTime CreadoUtc { get; set; }
    public DateTime? ModificadoUtc { get; set; }
}
