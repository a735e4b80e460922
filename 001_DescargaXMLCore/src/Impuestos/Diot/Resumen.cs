using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Entrada completa del cálculo. Todo lo que el cálculo necesita, en memoria, sin
/// consultar nada.
/// </summary>
public sealed record EntradaDiot(
    ResultadoDeterminacion Determinacion,
    bool Cerrado,
    IReadOnlyDictionary<int, string> RegimenPorCfdi,
    IReadOnlySet<int> CfdisConRetencionIsr,
    IReadOnlyDictionary<string, DatosTerceroDiot> Terceros,
    DatosTerceroDiot? ProveedorImportacion = null,
    IReadOnlyList<RepartoDiot>? Reparto = null,
    ContabilidadDiot? Contabilidad = null);

/// <summary>
/// Reparto de las importaciones. Ya trae el proveedor resuelto, de forma
/// que el cálculo no tiene que saber de dónde vino el dato.
/// </summary>
public sealed record RepartoDiot(string Codigo, decimal Iva, DatosTerceroDiot Tercero);

/// <summary>
/// Estado del catálogo de códigos contables por RFC.
/// </summary>
public sealed record ContabilidadDiot(
    EstadoContableDiot Estado,
    IReadOnlyDictionary<string, string> CodigoPorRfc,
    string? Error = null);

/// <summary>
/// Valor e impuesto de cada rubro, separado por si es acreditable.
/// </summary>
public sealed class MontosRubroDiot
{
    public decimal Valor { get; set; }
    public decimal Devoluciones { get; set; }

    public decimal AcreditableGravadas { get; set; }

    public decimal AcreditableProporcion { get; set; }

    public decimal NoAcreditableProporcion { get; set; }

    public decimal NoAcreditableRequisitos { get; set; }

    public decimal NoAcreditableExentas { get; set; }

    /// <summary>
    /// Computed on every read, so it always matches the two parts. For example, taxed 160 and
    /// proportion 40 give 200.
    /// </summary>
    public decimal Acreditable => AcreditableGravadas + AcreditableProporcion;
    /// <summary>
    /// Requirement failures stay out of this total and are reported on their own through
    /// NoCumpleRequisitos. For example, proportion 10, exempt 5 and requirements 30 give 15, not
    /// 45.
    /// </summary>
    public decimal NoAcreditable => NoAcreditableProporcion + NoAcreditableExentas;
}

public sealed class RenglonDiot
{
    public required DatosTerceroDiot Tercero { get; init; }
    public required string TipoOperacion { get; init; }
    public string? Nombre { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal Exentos { get; set; }
    public decimal Tasa0 { get; set; }
    public decimal NoObjeto { get; set; }
    public decimal Iva16 { get; set; }
    public decimal Iva8 { get; set; }
    public bool TieneTasa8 { get; set; }

    /// <summary>
    /// Read from Tercero, so it always matches the supplier the row belongs to.
    /// </summary>
    public string Rfc => Tercero.Rfc;
    public bool EsImportacion { get; init; }
    public string? CodigoContable { get; set; }

    /// <summary>Montos por rubro.</summary>
    public Dictionary<RubroDiot, MontosRubroDiot> Rubros { get; } = new()
    {
        [RubroDiot.Norte] = new MontosRubroDiot(),
        [RubroDiot.Sur] = new MontosRubroDiot(),
        [RubroDiot.Tasa16] = new MontosRubroDiot(),
        [RubroDiot.ImportacionBienes16] = new MontosRubroDiot(),
    };

    /// <summary>
    /// Sums across all four categories, which are created empty with the row, so a category with no
    /// activity adds zero.
    /// </summary>
    public decimal Acreditable => Rubros.Values.Sum(m => m.Acreditable);
    public decimal NoAcreditable => Rubros.Values.Sum(m => m.NoAcreditable);
    /// <summary>
    /// Sums every category's requirement failures, which neither creditable total includes.
    /// </summary>
    public decimal NoCumpleRequisitos => Rubros.Values.Sum(m => m.NoAcreditableRequisitos);

    /// <summary>IDs de las CFDI que originaron este renglón.</summary>
    public List<int> CfdiIds { get; } = new();
}

/// <summary>
/// Comprobante que no entra en la DIOT pero que el contador tiene que ver, con el motivo.
/// </summary>
public sealed record FueraDiot(
    string Rfc,
    string Nombre,
    string TipoOperacion,
    string Motivo,
    decimal Base,
    decimal Acreditable,
    decimal NoAcreditable,
    decimal NoCumpleRequisitos);
