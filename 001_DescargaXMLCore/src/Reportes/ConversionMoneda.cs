using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Conversión de importes a pesos MXN de UN CFDI: pura, sin acceso a datos, para que todas las
/// salidas usen literalmente la misma operación.
///
/// <para><b>Criterio:</b> el tipo de cambio es el del DOCUMENTO, capturado por el emisor al
/// facturar.</para>
///
/// <para>Lo que no trae moneda real (pagos y nóminas traen <c>Moneda = XXX</c>) se cuenta como 0
/// pesos.</para>
/// </summary>
public static class ConversionMoneda
{
    /// <summary>
    /// Null becomes empty, and a value such as " mxn " counts as MXN.
    /// </summary>
    private static string Normalizar(string? moneda) => (moneda ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// ¿El CFDI puede expresarse en pesos sin inventar nada? Sin moneda, MXN y
    /// <c>XXX</c> siempre; una moneda extranjera con tipo de cambio en 0, o ausente, NO es
    /// convertible y no debe entrar como si valiera 0.
    /// </summary>
    public static bool EsConvertible(string? moneda, decimal? tipoCambio)
    {
        var m = Normalizar(moneda);
        if (m.Length == 0 || m == "MXN" || m == "XXX") return true;
        // Returns false for a null, zero or negative rate alike.
        return tipoCambio is > 0;
    }

    /// <summary>
    /// El importe del CFDI expresado en pesos, o <c>null</c> si no es convertible (ver
    /// <see cref="EsConvertible"/>). Redondeado a centavos.
    ///
    /// <para>Un comprobante MXN se mantiene exactamente, sin multiplicar por 1.</para>
    /// </summary>
    public static decimal? AMxn(decimal importe, string? moneda, decimal? tipoCambio)
    {
        var m = Normalizar(moneda);
        // A missing currency is taken as pesos, and the amount is returned unrounded.
        if (m.Length == 0 || m == "MXN") return importe;
        if (m == "XXX") return 0m;
        // For example, 123.45 at 17.1234 gives 2113.88373, which rounds to 2113.88. A midpoint
        // such as 0.125 becomes 0.13, not the banker's-rounding 0.12.
        return tipoCambio is > 0 ? Math.Round(importe * tipoCambio.Value, 2, MidpointRounding.AwayFromZero) : null;
    }
}
