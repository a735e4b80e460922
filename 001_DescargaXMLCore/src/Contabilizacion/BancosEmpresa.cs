using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Bancos de la empresa para la herramienta <c>MovimientosDeBancos</c> de ADD: las cuentas bancarias
/// de la contabilidad viva, con su moneda, su código de agrupador SAT, si es una cuenta de cheques
/// y sus datos bancarios.
/// </summary>
public sealed class BancosEmpresa
{
    /// <summary>Dígitos del numero de cuenta impreso en el pago. Cuatro son comparables contra
    /// cualquier cuenta: interbancaria (18), CLABE (pago fijo), tarjeta (16) o de cheques.</summary>
    private const int DigitosComparables = 4;

    private readonly IBasesContablesEmpresa _bases;
    private readonly ILectorContabilidad _lector;

    public BancosEmpresa(IBasesContablesEmpresa bases, ILectorContabilidad lector)
    {
        _bases = bases;
        _lector = lector;
    }

    /// <summary>Las cuentas bancarias de la contabilidad. Solo lectura: nada se crea ni se altera.</summary>
    /// <param name="baseContable">Base pedida. Debe coincidir con una entre las vigentes; si no,
    /// no se lee nada y se devuelve el motivo.</param>
    public async Task<ResultadoBancos> ObtenerAsync(Empresa empresa, string? baseContable,
        CancellationToken ct = default)
    {
        // Only the company is required; a null or blank base name is turned away by the resolver
        // as not current, without reaching the ledger.
        ArgumentNullException.ThrowIfNull(empresa);

        var alias = await BaseContableVigente.ResolverAsync(_bases, empresa, baseContable, ct);
        if (alias is null)
            return new ResultadoBancos(null, "la base no es una contabilidad vigente de la empresa", []);

        var cuentas = await _lector.CuentasBancoAsync(alias, ct);
        // Sorted by trimmed code with ordinal comparison, so "1020" comes before "120" and the
        // order does not depend on culture; a null code sorts first and is shown as empty.
        var bancos = cuentas
            .OrderBy(c => c.Codigo?.Trim(), StringComparer.Ordinal)
            .Select(c => new BancoEmpresa(
                (c.Codigo ?? "").Trim(), (c.Nombre ?? "").Trim(), Limpio(c.CodigoAgrupador),
                c.IdCuentaCheques.HasValue, Limpio(c.Banco), Limpio(c.ClaveCuentaCheques),
                ClaveMoneda(c.Moneda, c.NombreMoneda), c.IdCuentaCheques))
            .ToList();
        return new ResultadoBancos(alias, null, bancos);
    }

    /// <summary>Las cuentas que comparten los últimos cuatro dígitos del número que el pago trae
    /// impreso (interbancario, CLABE o tarjeta). Orden para el operador, sin adivinar entre varias.</summary>
    public static IReadOnlyList<BancoEmpresa> SugerirPorComplemento(IEnumerable<BancoEmpresa> cuentas,
        string? cuentaComplemento)
    {
        var buscada = UltimosDigitos(cuentaComplemento);
        if (buscada is null) return [];
        // Accounts whose stored key has fewer than four digits never match, so an empty list means
        // either no match or nothing comparable; several matches are all returned for the operator
        // to choose.
        return cuentas.Where(c => UltimosDigitos(c.ClaveCuentaCheques) is { } d && d == buscada).ToList();
    }

    /// <summary>La moneda de la cuenta como terminará en la póliza: la clave del catálogo SAT
    /// y, a falta de ella, el nombre.</summary>
    public static string? ClaveMoneda(string? claveSat, string? nombre) => Limpio(claveSat) ?? Limpio(nombre);

    private static string? Limpio(string? texto)
    {
        var limpio = texto?.Trim();
        return string.IsNullOrEmpty(limpio) ? null : limpio;
    }

    /// <summary>Los últimos cuatro dígitos del texto, y solo si tiene cuatro o más: el número que el CFDI
    /// trae (interbancario, CLABE o tarjeta) o el que guarda la cuenta. Menos de cuatro no
    /// alcanza para distinguir nada y se declara no comparable.</summary>
    private static string? UltimosDigitos(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Only ASCII digits count, so spaces, dashes or masking like "**** 1234" still give
        // "1234"; an 18-digit CLABE ending in 7891 gives "7891".
        var digitos = new string(texto.Where(char.IsAsciiDigit).ToArray());
        return digitos.Length < DigitosComparables ? null : digitos[^DigitosComparables..];
    }
}
