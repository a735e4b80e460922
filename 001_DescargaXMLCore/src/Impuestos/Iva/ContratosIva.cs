using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Insumos para determinar el IVA de un cierre mensual. Es la forma "normalizada" de la corrida,
/// independiente de la fuente: en modo B los renglones llegaron de los CFDI pagados; en modo A
/// los renglones se calcularon contra el reporte del SAT. El motor no distingue.
/// </summary>
public sealed record EntradaDeterminacion(
    int Anio,
    int Mes,
    MetodoIva Metodo,
    /// <summary>Factor anual independiente (regla 2.8.1.1.4), cuando el contribuyente tuvo prorrata. Null si no.</summary>
    decimal? FactorAnual,
    IReadOnlyList<RenglonIva> Renglones,
    /// <summary>
    /// Diferido (simple, sin actualización por inflación) de meses pasados que ENTRA a la ecuación
    /// este mes, ya sumado su total (el del año sumado a uno existente, Art.5/Art.17-I). Positivo:
    /// el IVA del año reporta ese monto mientras esté vigente.
    /// </summary>
    decimal DiferidoQueLlega,
    /// <summary>Saldo a favor vigente disponible para compensar este periodo (de periodos anteriores no usados).</summary>
    decimal SaldoAFavorDisponible,
    /// <summary>Diferidos de 5+ años prescritos detectados (CFF 22). Solo informativo — no forman parte del resultado.</summary>
    IReadOnlyList<AvisoIva> AvisosPrevios);

/// <summary>Resultado de calcular un renglón: el acreditable/no acreditable/diferido que le corresponde.</summary>
public sealed record RenglonCalculado(
    RenglonIva Renglon,
    decimal IvaEfectivo,
    decimal PorcentajeAplicado,
    decimal Acreditable,
    decimal NoAcreditable,
    decimal Diferido,
    decimal RetencionEfectuada,
    /// <summary>False si el renglón va en la línea 5 (informativo, excluido de la ecuación).</summary>
    bool Cuenta);
