/*
 * Records one company's bank reconciliation for a year and month: opening and closing balances,
 * the Base and CodigoCuenta strings, the user and time, and its list of movements.
 */
namespace DescargaXML.Core.Dominio;

public class ConciliacionBancaria
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Anio { get; set; }
    public int Mes { get; set; }
    public decimal SaldoInicial { get; set; }
    public decimal SaldoFinal { get; set; }
    public string Base { get; set; } = "";
    public string CodigoCuenta { get; set; } = "";
    public int UsuarioId { get; set; }
    public DateTime FechaUtc { get; set; }

    public List<MovimientoConciliacion> Movimientos { get; set; } = [];
}

public class MovimientoConciliacion
{
    public int Id { get; set; }
    public int ConciliacionId { get; set; }
    public ConciliacionBancaria? Conciliacion { get; set; }

    /// <summary>
    /// Renglon orders the movements within a reconciliation; EsCargo and a positive-or-any Importe
    /// together give the direction and amount.
    /// </summary>
    public int Renglon { get; set; }
    public DateTime Fecha { get; set; }
    public bool EsCargo { get; set; }
    public decimal Importe { get; set; }
    /// <summary>
    /// Uuids is one nullable string rather than a list, so any linked CFDI identifiers are kept in
    /// a single text value.
    /// </summary>
    public string? Uuids { get; set; }
    public int? IdPoliza { get; set; }
    public string Descripcion { get; set; } = "";
    public string Estado { get; set; } = "";
}
