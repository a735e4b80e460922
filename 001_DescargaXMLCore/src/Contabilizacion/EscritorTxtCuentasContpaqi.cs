using System.Globalization;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Escribe el layout de texto de cuentas de catálogo de ContpaqiI: un renglón <c>C</c> por
/// subcuenta, más <c>RF</c> cuando trae rubro.
/// </summary>
public static class EscritorTxtCuentasContpaqi
{
    /// <summary>
    /// Largo exacto de un renglón <c>C</c>, sin final de línea.
    /// </summary>
    public const int LargoRenglonC = 228;

    /// <summary>
    /// Devuelve el contenido del archivo de cuentas ya codificado.
    /// </summary>
    /// <param name="cuentas">Cuentas a escribir. Su orden es el orden en que se escriben.</param>
    public static byte[] Escribir(IReadOnlyList<CuentaNuevaTxt> cuentas)
    {
        // Lineas builds every line before any encoding, so a missing field throws before a single
        // byte is produced.
        return FormatoTxtContpaqi.Bytes(Lineas(cuentas));
    }

    /// <returns>El texto del archivo, renglón por renglón, sin el final de cada uno.</returns>
    public static IReadOnlyList<string> Lineas(IReadOnlyList<CuentaNuevaTxt> cuentas)
    {
        var lineas = new List<string>();
        foreach (var cuenta in cuentas)
        {
            // The RF line carries no account code, so it belongs to the C line right above it and
            // must stay directly after its own C.
            lineas.Add(RenglonC(cuenta));

            // RF lleva un renglón sólo cuando hay rubro.
            if (!string.IsNullOrEmpty(cuenta.Atributos.CodigoRubro))
            {
                lineas.Add(RenglonRf(cuenta.Atributos.CodigoRubro));
            }
        }

        return lineas;
    }

    private static string RenglonC(CuentaNuevaTxt cuenta)
    {
        var atributos = cuenta.Atributos;
        // The code is checked first because later errors name the subaccount by its trimmed code.
        // If the code itself is missing, the message shows the raw value.
        var codigo = Requerido(cuenta.Codigo, "código", cuenta.Codigo);
        var superior = Requerido(cuenta.CodigoSuperior, "cuenta superior", codigo);
        var tipo = Requerido(atributos.Tipo, "tipo", codigo);
        var agrupador = Requerido(atributos.CodigoAgrupador, "agrupador SAT", codigo);
        // Unlike the name or segment, these four fields have no fallback. A null one stops the
        // whole file instead of leaving a blank column.
        if (atributos.CodigoMoneda is not { } moneda)
        {
            throw Falta("moneda", codigo);
        }

        if (atributos.DigAgrup is not { } digAgrup)
        {
            throw Falta("DigAgrup", codigo);
        }

        if (atributos.Consume is not { } consume)
        {
            throw Falta("Consume", codigo);
        }

        if (atributos.SistOrigen is not { } sisOrigen)
        {
            throw Falta("SistOrigen", codigo);
        }

        // Column order and widths form the import layout, so changing one width shifts every later
        // column.
        return FormatoTxtContpaqi.Renglon(
            "C",
            FormatoTxtContpaqi.Texto(codigo, 30),
            FormatoTxtContpaqi.Texto(atributos.Nombre, 50),
            FormatoTxtContpaqi.Texto(string.Empty, 50),
            FormatoTxtContpaqi.Texto(superior, 30),
            FormatoTxtContpaqi.Texto(tipo, 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(atributos.CtaMayor.ToString(CultureInfo.InvariantCulture), 1),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(atributos.CtaEfectivo), 1),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Fecha(cuenta.FechaRegistro), 8),
            FormatoTxtContpaqi.Texto(sisOrigen.ToString(CultureInfo.InvariantCulture), 2),
            FormatoTxtContpaqi.Derecha(moneda, 4),
            FormatoTxtContpaqi.Derecha(digAgrup, 4),
            FormatoTxtContpaqi.Texto(atributos.CodigoSegmento ?? "0", 4),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(atributos.SegmentoEnMovimientos), 1),
            FormatoTxtContpaqi.Derecha(consume, 2),
            FormatoTxtContpaqi.Texto(agrupador, 20));
    }

    private static string RenglonRf(string rubro)
    {
        return FormatoTxtContpaqi.Renglon("RF", FormatoTxtContpaqi.Texto(rubro, 10));
    }

    /// <summary>
    /// A whitespace-only value counts as missing, and the value returned is trimmed.
    /// </summary>
    private static string Requerido(string? valor, string campo, string codigo)
    {
        if (!string.IsNullOrWhiteSpace(valor))
        {
            return valor!.Trim();
        }

        throw Falta(campo, codigo);
    }

    /// <summary>
    /// The exception is returned rather than thrown so callers write throw Falta(...). That keeps
    /// the pattern variables definitely assigned after each check.
    /// </summary>
    private static InvalidOperationException Falta(string campo, string codigo)
    {
        return new InvalidOperationException(
            $"La subcuenta {codigo} no tiene {campo}; el TXT de cuentas no se escribe sin él.");
    }
}
