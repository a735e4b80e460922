namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un intento de bajar un documento del portal del SAT. Único tanto
/// para la constancia como para la opinión: es la misma bitácora con qué empresa, por qué
/// medio, y cómo terminó.
/// </summary>
public class IntentoPortalSat
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>Constancia u opinión — el mismo flujo del portal.</summary>
    public TipoDocumentoPortalSat TipoDocumento { get; set; } = TipoDocumentoPortalSat.Constancia;

    public OrigenLote Origen { get; set; }

    public EstadoIntentoPortalSat Estado { get; set; }

    public DateTime CreadoUtc { get; set; }

    /// <summary>
    /// Null until the attempt actually starts. CreadoUtc can be earlier.
    /// </summary>
    public DateTime? IniciadoUtc { get; set; }

    /// <summary>Si el intento abrió un navegador.</summary>
    public bool UsoNavegador { get; set; }

    public DateTime? TerminadoUtc { get; set; }

    /// <summary>
    /// En qué paso se detuvo. Nulo si el intento terminó bien.
    /// </summary>
    public int? PasoFallido { get; set; }

    public string? Mensaje { get; set; }

    /// <summary>
    /// Nullable links to the saved document. TipoDocumento tells which of the two applies.
    /// </summary>
    public int? ConstanciaFiscalId { get; set; }
    public ConstanciaFiscal? ConstanciaFiscal { get; set; }

    public int? OpinionCumplimientoId { get; set; }
    public OpinionCumplimiento? OpinionCumplimiento { get; set; }

    // Lo que se pidió.

    /// <summary>El ejercicio pedido.</summary>
    public int? Ejercicio { get; set; }

    /// <summary>
    /// Every request parameter is nullable, because each request fills only the ones it uses.
    /// </summary>
    public int? PeriodoDesde { get; set; }

    public int? PeriodoHasta { get; set; }

    public int? EjercicioDesde { get; set; }

    public int? SolicitadoPorUsuarioId { get; set; }
}
