using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un código sugerido por el plan: el siguiente libre, o el motivo por el que no hay uno.
/// <para>Nombre propio, no <c>Resultado</c>: convive con los de Facturas ALNOTEC (otro ensamblado).</para>
/// </summary>
public sealed record ResultadoCodigo(string? Codigo, string? Motivo, int? LugaresLibres)
{
    /// <summary>Quedan menos de <see cref="CodigosConsecutivos.UmbralPocosLibres"/> lugares libres.
    /// Sin cuenta de lugares libres es <see langword="false"/>.</summary>
    public bool PocosLibres => LugaresLibres is < CodigosConsecutivos.UmbralPocosLibres;
}

/// <summary>
/// La herramienta <c>GenerarCodigosConsecutivos</c> de ADD: a una cuenta le sugiere el código de su
/// cuenta de detalle, el siguiente consecutivo bajo ella en el último nivel de la estructura.
/// <para>No crea ni pide nada: calcula sobre lo que recibe.</para>
/// </summary>
public static class CodigosConsecutivos
{
    /// <summary>Menos de este margen por delante = quedan pocos códigos libres: la respuesta lo
    /// dice para actuar antes de que el operador se quede sin lugar.</summary>
    public const int UmbralPocosLibres = 100;

    public const string SinLugar = "la cuenta superior ya no tiene lugar";
    public const string EstructuraIlegible = "la estructura de cuentas no se pudo leer";
    public const string SuperiorNoCabe = "el código de la cuenta superior no cabe en la estructura";
    public const string SuperiorNoTerminaEnCeros =
        "el código de la cuenta superior no termina en ceros en el último nivel";
    public const string PersonaSinLugar = "no quedan códigos de persona libres";

    /// <summary>Largo de la estructura: la suma de sus niveles (<c>4-2-1-5</c> → 12) y el último
    /// nivel, que es donde cabe el consecutivo. Estructura vacía, marcada o ilegible → <see langword="false"/>.</summary>
    internal static bool TryEstructura(string? estructura, out int largoTotal, out int largoUltimo)
    {
        largoTotal = 0;
        largoUltimo = 0;
        if (string.IsNullOrWhiteSpace(estructura)) return false;

        var niveles = estructura.Trim().Split('-');
        foreach (var nivel in niveles)
        {
            // Each level must be one digit from 1 to 9, so "4-2-1-5" gives 12 and 5 while "4-12"
            // or "4--2" is unreadable; this caps the last level at 9, keeping Potencia10 within
            // int range.
            if (nivel.Length == 0 || nivel.Length > 1 || !nivel.All(char.IsAsciiDigit)) return false;
            var largo = int.Parse(nivel, CultureInfo.InvariantCulture);
            if (largo == 0) return false;
            largoTotal += largo;
        }
        largoUltimo = int.Parse(niveles[^1], CultureInfo.InvariantCulture);
        return largoUltimo > 0;
    }

    /// <summary>Diez elevado a <paramref name="exponente"/>.</summary>
    internal static int Potencia10(int exponente)
    {
        var resultado = 1;
        for (var i = 0; i < exponente; i++) resultado *= 10;
        return resultado;
    }
}

/// <summary>
/// <para>El plan de códigos bajo una cuenta superior: el prefijo de la superior más el siguiente
/// consecutivo del último nivel, después del mayor que ya existe.</para>
/// </summary>
public sealed class PlanCodigoSubcuenta
{
    private readonly string? _faltante;
    private readonly string _prefijo = "";
    private readonly int _largo;
    private readonly int _reservado;
    private int _siguiente;

    private PlanCodigoSubcuenta(string? faltante, string prefijo, int largo, int reservado, int siguiente)
    {
        _faltante = faltante;
        _prefijo = prefijo;
        _largo = largo;
        _reservado = reservado;
        _siguiente = siguiente;
    }

    /// <param name="codigoSuperior">Código de la cuenta bajo la que se inscribirá.</param>
    /// <param name="estructura"><c>ESTRCTAS</c> de la empresa.</param>
    /// <param name="codigosBajoSuperior">Los códigos que ya existen debajo de esa cuenta.</param>
    /// <param name="codigosRegistrados">Códigos apartados en esta corrida y aún no inscritos: entran
    /// al cálculo como si ya existieran, o dos cuentas recibirán el mismo.</param>
    public static PlanCodigoSubcuenta Para(string? codigoSuperior, string? estructura,
        IEnumerable<string> codigosBajoSuperior, IEnumerable<string> codigosRegistrados)
    {
        if (!CodigosConsecutivos.TryEstructura(estructura, out var largoTotal, out var largoUltimo))
            return new(CodigosConsecutivos.EstructuraIlegible, "", 0, 0, 0);

        var superior = (codigoSuperior ?? "").Trim();
        // The parent code must fill the whole structure with digits: for 4-2-1-5, exactly 12
        // digits.
        if (superior.Length != largoTotal || !superior.All(char.IsAsciiDigit))
            return new(CodigosConsecutivos.SuperiorNoCabe, "", 0, 0, 0);

        // With 4-2-1-5, parent "110101000000" gives prefix "1101010" and a last level of "00000"
        // for the sequence.
        var prefijo = superior[..^largoUltimo];
        if (superior[^largoUltimo..].Any(c => c != '0'))
            // No se rellena a ciegas: el próximo consecutivo que conteste no sería el siguiente real
            return new(CodigosConsecutivos.SuperiorNoTerminaEnCeros, "", 0, 0, 0);

        // For a five-digit last level this is 99999; the all-nines suffix is never counted as the
        // maximum nor handed out, so the highest code issued ends in 99998.
        var libres = CodigosConsecutivos.Potencia10(largoUltimo) - 1;
        var maximo = 0;
        // Codes reserved earlier in the same run count as existing, or two accounts would get the
        // same code.
        foreach (var existente in codigosBajoSuperior.Concat(codigosRegistrados))
        {
            var codigo = existente.Trim();
            // Codes of another length or under another parent are skipped rather than failing.
            if (codigo.Length != largoTotal || !codigo.StartsWith(prefijo, StringComparison.Ordinal)) continue;

            var sufijo = codigo[^largoUltimo..];
            if (sufijo.All(char.IsAsciiDigit)
                && int.Parse(sufijo, CultureInfo.InvariantCulture) is var n
                && n > 0 && n < libres && n > maximo)
                maximo = n;
        }
        // One past the highest: with "110101000007" existing, the first call returns
        // "110101000008" and reports 99990 places left.
        return new(null, prefijo, largoUltimo, libres, maximo + 1);
    }

    /// <remarks>Menos de <see cref="CodigosConsecutivos.UmbralPocosLibres"/> = quedan pocos códigos
    /// libres: la respuesta lo dice para actuar antes de que el operador se quede sin lugar.</remarks>
    public int? LugaresLibres => _faltante is not null ? null : Math.Max(0, _reservado - _siguiente);

    /// <remarks>Cada llamada aparta el código devuelto y avanza el consecutivo.</remarks>
    public ResultadoCodigo Siguiente()
    {
        if (_faltante is not null) return new(null, _faltante, null);
        // Once the sequence reaches the all-nines limit, every later call reports no room with
        // zero places.
        if (_siguiente >= _reservado) return new(null, CodigosConsecutivos.SinLugar, 0);

        // The zero format pads to the last level's width, so 8 becomes "00008".
        var codigo = _prefijo + _siguiente.ToString(new string('0', _largo), CultureInfo.InvariantCulture);
        _siguiente++;
        return new(codigo, null, LugaresLibres);
    }
}

/// <summary>
/// <para>El código consecutivo de una cuenta de persona (cliente o proveedor): el siguiente al mayor
/// código numérico de hasta seis dígitos que ya existe.</para>
/// </summary>
public sealed class PlanCodigoPersona
{
    /// <summary>Ancho del campo <c>IDCVE</c> de las personas.</summary>
    public const int Largo = 6;

    /// <summary>Capacidad maxima: los siete dígitos ya no caben.</summary>
    private const int Maximo = 999_999;
    private int _siguiente;

    private PlanCodigoPersona(int siguiente) => _siguiente = siguiente;

    /// <summary>
    /// <para>Construye el plan con los códigos que ya existen y los apartados en esta corrida.</para>
    /// <para>Un código fuera de números, o de más de seis dígitos, queda fuera de la cuenta sin
    /// romper nada: no afectan el mayor.</para>
    /// </summary>
    public static PlanCodigoPersona Para(IEnumerable<string> codigosExistentes,
        IEnumerable<string> codigosRegistrados)
    {
        var maximo = 0;
        foreach (var existente in codigosExistentes.Concat(codigosRegistrados))
        {
            var codigo = existente.Trim();
            if (codigo.Length == 0 || codigo.Length > Largo) continue; // mal formados, fuera del máximo y del uso
            if (!codigo.All(char.IsAsciiDigit)) continue;

            var n = int.Parse(codigo, CultureInfo.InvariantCulture);
            // Six digits can never exceed 999999, so the maximum is simply the largest valid code.
            if (n <= Maximo && n > maximo) maximo = n;
        }
        return new(maximo + 1);
    }

    public ResultadoCodigo Siguiente()
    {
        // Past 999999 the code would need a seventh digit the field cannot hold; places left are
        // not reported for people, so PocosLibres is always false here.
        if (_siguiente > Maximo)
            return new(null, CodigosConsecutivos.PersonaSinLugar, null);

        // Returned without padding, "42" rather than "000042"; CodigoTxt pads with spaces to "
        // 42" for the upload column.
        var codigo = _siguiente.ToString(CultureInfo.InvariantCulture);
        _siguiente++;
        return new(codigo, null, null);
    }

    /// <summary>Columna de alta: el código rellenado a ancho fijo, como lo exige la inscripción.</summary>
    public static string CodigoTxt(string codigo) => codigo.Trim().PadLeft(6);
}
