/*
 * Immutable VAT row tied to one CFDI, holding its taxable bases and VAT amounts per rate, the side
 * and flow date, and the flags and factors that decide whether and how the row counts; it has a
 * single computed member, the transferred-VAT total.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

public sealed record RenglonIva
{
    /// <summary>
    /// Members marked required must be set in every object initializer, otherwise the code does not
    /// compile.
    /// </summary>
    public required int CfdiId { get; init; }
    public int? CfdiRelacionId { get; init; }
    public required string Uuid { get; init; }
    public string? UuidFactura { get; init; }
    public required LadoIva Lado { get; init; }
    public required string Tipo { get; init; }
    public required DateTime FechaFlujo { get; init; }
    public string? Contraparte { get; init; }
    public string? NombreContraparte { get; init; }
    public string? FormaPago { get; init; }
    public decimal Base16 { get; init; }
    public decimal Iva16 { get; init; }
    public decimal Base8 { get; init; }
    public decimal Iva8 { get; init; }
    public decimal BaseOtras { get; init; }
    public decimal IvaOtras { get; init; }
    public decimal Base0 { get; init; }
    public decimal BaseExenta { get; init; }
    public decimal BaseNoObjeto { get; init; }
    public decimal IvaRetenido { get; init; }

    public bool SinTipoCambio { get; init; }
    public bool EquivalenciaInvalida { get; init; }
    /// <summary>
    /// Signo and Fraccion default to 1 when an initializer leaves them out.
    /// </summary>
    public decimal Signo { get; init; } = 1m;
    public decimal Fraccion { get; init; } = 1m;
    /// <summary>
    /// A row is included by default, and MotivoExclusion stays null unless set.
    /// </summary>
    public bool Incluir { get; init; } = true;
    public string? MotivoExclusion { get; init; }
    public DestinoIva Destino { get; init; }
    public decimal? Porcentaje { get; init; }
    public bool FueraDelFactor { get; init; }
    public bool Revisado { get; init; }

    public string? Nota { get; init; }
    public string? Etiqueta { get; init; }

    public decimal? IvaComplemento { get; init; }

    /// <summary>
    /// IVA del renglón calculado sobre la porción proporcional del pago.
    /// </summary>
    public decimal? IvaProporcional { get; init; }

    public bool NoProporcional { get; init; }

    /// <summary>
    /// Indica si debe emplearse el <see cref="IvaProporcional"/> o no.
    /// </summary>
    public bool UsaProporcional { get; init; }

    public OrigenRenglonIva Origen { get; init; }
    public int? NumConcepto { get; init; }
    public string? Pedimento { get; init; }
    public DateTime? FechaCfdi { get; init; }

    /// <summary>
    /// Adds only the three VAT amounts and never subtracts IvaRetenido, so Iva16 160, Iva8 8 and
    /// IvaOtras 0 give 168 whatever IvaRetenido holds.
    /// </summary>
    public decimal IvaTrasladado => Iva16 + Iva8 + IvaOtras;
}
