namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un aviso al INFONAVIT de una empresa: la descarga del periodo (<see cref="OrigenAviso.Descarga"/>)
/// o la avería de una factura (<see cref="OrigenAviso.AveriaFactura"/>). Una fila por trabajador.
/// </summary>
public class AvisoInfonavit
{
    /// <summary>
    /// One row per worker. Identifiers are kept as text, without dashes, so leading zeros survive.
    /// </summary>
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>
    /// El registro patronal sin guiones, tal como está en el aviso.
    /// </summary>
    public string RegistroPatronal { get; set; } = "";

    /// <summary>NSS, texto: empieza con ceros.</summary>
    public string Nss { get; set; } = "";

    /// <summary>Sin guiones.</summary>
    public string NumeroCredito { get; set; } = "";

    public ClasificacionAviso Clasificacion { get; set; }

    /// <summary>
    /// null! only silences the compiler. TipoAviso and TipoDescuento must both be set before
    /// saving.
    /// </summary>
    public string TipoAviso { get; set; } = null!;

    /// <summary>
    /// El folio del INFONAVIT. Vacío si se captó a mano.
    /// </summary>
    public string Folio { get; set; } = "";

    public DateOnly FechaAviso { get; set; }

    /// <summary>
    /// Decides the unit of Valor, so Valor must never be read without it.
    /// </summary>
    public string TipoDescuento { get; set; } = null!;

    /// <summary>El veces-SM o el pesos, según el tipo de descuento.</summary>
    public decimal? Valor { get; set; }

    public DateOnly? FechaOtorgamiento { get; set; }

    /// <summary>
    /// Tells a period download apart from an invoice averia. Motivo stays empty on a first notice.
    /// </summary>
    public OrigenAviso Origen { get; set; }

    /// <summary>El motivo de una sustitución o de un reemplazo. Vacío en el primer aviso.</summary>
    public string Motivo { get; set; } = "";

    /// <summary>El archivo del que entró. Vacío si se captó a mano.</summary>
    public string? NombreArchivo { get; set; }

    /// <summary>Quién lo cargó.</summary>
    public string CargadoPor { get; set; } = "";

    public DateTime CargadoUtc { get; set; }
}
