using System;

namespace DescargaXML.Core.Dominio;

/// <summary>Configuración de IVA de una empresa-año: método y factor.</summary>
public class ConfiguracionIva
{
    /// <summary>
    /// IVA setup for one company and one fiscal year.
    /// </summary>
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Ejercicio { get; set; }

    /// <summary>Método acreditable de la empresa (Factor o Proporcionalidad).</summary>
    public MetodoIva Metodo { get; set; }
    /// <summary>Factor anual de la empresa.</summary>
    public decimal? FactorAnual { get; set; }
    /// <summary>De dónde salió el factor.</summary>
    public OrigenFactorIva? OrigenFactor { get; set; }
    /// <summary>Factor calculado con las cifras de la empresa en Revisar IVA.
    /// Null si no se ha calculado.</summary>
    public decimal? FactorCalculado { get; set; }
    public RespuestaNotasCompensacion NotasCompensacion { get; set; }
    public int? ModificadoPorId { get; set; }
    public DateTime? ModificadoUtc { get; set; }
}

/// <summary>Decisión de IVA por CFDI. Un solo registro por comprobante.</summary>
public class DecisionIvaCfdi
{
    public int Id { get; set; }
    public int CfdiId { get; set; }
    public CfdiDescargado? Cfdi { get; set; }
    /// <summary>Destino: Acreditable o No Acreditable. Null sin decisión.</summary>
    public DestinoIva? Destino { get; set; }
    public decimal? Porcentaje { get; set; }
    /// <summary>Marca que deja el CFDI fuera del numerador del factor.</summary>
    public bool FueraDelFactor { get; set; }
    public TratamientoNotaPpd? TratamientoNotaPpd { get; set; }
    /// <summary>Nota de reclasificación (por qué se va fuera del factor).</summary>
    public string? Nota { get; set; }
    public int? ModificadoPorId { get; set; }
    public DateTime ModificadoUtc { get; set; }
    /// <summary>
    /// Defaults to true, so a newly created decision includes its CFDI.
    /// </summary>
    public bool Incluir { get; set; } = true;
}

/// <summary>Proporcionalidad PPD: la acreditabilidad por pago o parcialidad.
/// Un registro por par (CFDI con Método de Pago PPD, complemento de pago).
/// Comparar los UUID siempre en mayúsculas.</summary>
public class DecisionIvaPago
{
    public int Id { get; set; }
    /// <summary>El CFDI PPD.</summary>
    public int CfdiId { get; set; }
    public CfdiDescargado? Cfdi { get; set; }
    /// <summary>El complemento de pago.</summary>
    public string UuidRelacionado { get; set; } = string.Empty;
    /// <summary>
    /// Nullable for payments that carry no installment number.
    /// </summary>
    public int? NumParcialidad { get; set; }
    /// <summary>True = IVA efectivamente pagado (proporción del pago).
    /// False, y el default, = la parcialidad se acredita completa.</summary>
    public bool UsarProporcional { get; set; }
    public int? ModificadoPorId { get; set; }
    public DateTime ModificadoUtc { get; set; }
}

/// <summary>Resultado guardado de Revisar IVA, con la versión de cálculo.</summary>
public class DeterminacionIva
{
    /// <summary>
    /// Closed IVA result for a company-month. Version records which calculation produced it, so
    /// older results can be told apart.
    /// </summary>
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Anio { get; set; }
    public int Mes { get; set; }
    public int Version { get; set; }

    public MetodoIva Metodo { get; set; }
    public decimal Factor { get; set; }
    public OrigenFactorIva? OrigenFactor { get; set; }

    public decimal Resultado { get; set; }
    /// <summary>Proporcionalidad PPD: saldo que queda diferido.</summary>
    public decimal SaldoRemanente { get; set; }
    /// <summary>Proporcionalidad PPD: diferido que sale en su pago efectivo.</summary>
    public decimal DiferidoQueSale { get; set; }
    /// <summary>Detalle completo comprimido.</summary>
    public byte[]? ResultadoComprimido { get; set; }
    /// <summary>Persona que dejó cerrado.</summary>
    public int? CerradoPorId { get; set; }
    /// <summary>
    /// CerradoUtc is always set, while the reopening fields are optional. Reopening is recorded
    /// next to the close instead of erasing it.
    /// </summary>
    public DateTime CerradoUtc { get; set; }
    public bool Reabierto { get; set; }
    public string? MotivoReapertura { get; set; }
    public int? ReabiertoPorId { get; set; }
    public DateTime? ReabiertoUtc { get; set; }
}

/// <summary>
/// Holds only company, year, month and who changed it last.
/// </summary>
public class DevolucionIva
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Anio { get; set; }
    public int Mes { get; set; }
    public int? ModificadoPorId { get; set; }
    public DateTime ModificadoUtc { get; set; }
}
