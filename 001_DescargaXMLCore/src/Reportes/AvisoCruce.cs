namespace DescargaXML.Core.Reportes;

/// <summary>
/// Aviso de calidad del cruce.
/// </summary>
/// <param name="Codigo">Clave corta y estable del aviso.</param>
/// <param name="Texto">Descripción legible del aviso.</param>
/// <param name="Conteo">Asientos, facturas o ejercicios afectados.</param>
public sealed record AvisoCruce(string Codigo, string Texto, int Conteo = 0)
{
    /// <summary>Cuentas que no encontraron agrupador.</summary>
    public const string CuentasSinAgrupador = "CuentasSinAgrupador";

    /// <summary>Cuentas cuyos saldos no cuadran.</summary>
    public const string SaldosSinCuadrar = "SaldosSinCuadrar";

    /// <summary>Saldos que el motor hubo de calcular.</summary>
    public const string SaldosCalculados = "SaldosCalculados";

    /// <summary>Ejercicios sin catálogo.</summary>
    public const string EjercicioSinCatalogo = "EjercicioSinCatalogo";

    /// <summary>Documentos sin tipo de cambio.</summary>
    public const string CfdiSinTipoCambio = "CfdiSinTipoCambio";

    /// <summary>Pagos cuyo complemento no trae el importe pagado.</summary>
    public const string ComplementoSinImportePagado = "ComplementoSinImportePagado";

    /// <summary>Movimientos previos al primer periodo con CFDI.</summary>
    public const string AntesDelPrimerCfdi = "AntesDelPrimerCfdi";
}
