/*
 * Turns padrón suppliers and clients into text lines: each supplier becomes one P1 line and each
 * client one C1 line, with all suppliers written before any client, and the finished list is then
 * encoded to bytes. Every record is checked before its line is built. A record with anything in
 * Faltante, a required value that is missing or blank, a malformed country or a bad operation type
 * throws InvalidOperationException naming the RFC, and that stops the whole file.
 */
using System.Globalization;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un proveedor del padrón con la subcuenta que le corresponde.
/// </summary>
public sealed record ProveedorPadronTxt(
    DatosPadronProveedor Datos,
    string CodigoCuenta);

/// <summary>Un cliente del padrón con la subcuenta que le corresponde.</summary>
public sealed record ClientePadronTxt(
    DatosPadronCliente Datos,
    string CodigoCuenta);

/// <summary>
/// Escribe los renglones <c>P1</c> de proveedores y <c>C1</c> de clientes del archivo de
/// texto del padrón de ContpaqiCL.
/// </summary>
public static class EscritorTxtPadronContpaqi
{
    /// <summary>Largo exacto de <c>P1</c>, sin final.</summary>
    public const int LargoRenglonP1 = 1191;

    /// <summary>Largo exacto de <c>C1</c>, sin final.</summary>
    public const int LargoRenglonC1 = 705;

    /// <summary>
    /// <paramref name="proveedores"/> y <paramref name="clientes"/> se escriben en su orden,
    /// primero los proveedores.
    /// </summary>
    public static byte[] Escribir(
        IReadOnlyList<ProveedorPadronTxt> proveedores,
        IReadOnlyList<ClientePadronTxt> clientes)
    {
        // Lineas builds every line before encoding, so one invalid record throws before any bytes
        // exist and no partial file is returned.
        return FormatoTxtContpaqi.Bytes(Lineas(proveedores, clientes));
    }

    /// <returns>El texto del archivo, renglón por renglón, sin el final de cada uno.</returns>
    public static IReadOnlyList<string> Lineas(
        IReadOnlyList<ProveedorPadronTxt> proveedores,
        IReadOnlyList<ClientePadronTxt> clientes)
    {
        var lineas = new List<string>();
        foreach (var proveedor in proveedores)
        {
            lineas.Add(RenglonP1(proveedor));
        }

        // Clients go after all suppliers whatever the input order between the two lists; within
        // each list the input order is kept.
        foreach (var cliente in clientes)
        {
            lineas.Add(RenglonC1(cliente));
        }

        return lineas;
    }

    private static string RenglonP1(ProveedorPadronTxt proveedor)
    {
        var datos = proveedor.Datos;
        // The Faltante check runs first, so a record with gaps is reported for that reason even if
        // required fields are also blank.
        Exigir(
            datos.Faltante is null,
            "un registro con faltantes no se escribe",
            datos.Rfc);

        // Required values come back trimmed, and whitespace-only counts as missing; the error
        // names the record by RFC, which itself is not checked here.
        var codigo = Requerido(datos.CodigoPersona, "código de persona", datos.Rfc);
        var cuenta = Requerido(proveedor.CodigoCuenta, "cuenta", datos.Rfc);
        var tipoOperacion = Requerido(datos.TipoOperacion, "tipo de operación", datos.Rfc);
        var tasaAsumida = Requerido(datos.TasaAsumida, "tasa asumida", datos.Rfc);
        // An empty country becomes null here, so no code is written for it rather than an empty
        // string being validated.
        var pais = ValidarPais(datos.Pais, datos.Rfc);

        // Fields are positional, so changing a width, reordering or adding an argument moves every
        // later field, and LargoRenglonP1 has to be kept in step by hand.
        return FormatoTxtContpaqi.Renglon(
            "P1",
            FormatoTxtContpaqi.Derecha(codigo, 6),
            FormatoTxtContpaqi.Texto(datos.Nombre, 254),
            FormatoTxtContpaqi.Texto(datos.Rfc, 20),
            FormatoTxtContpaqi.Texto(string.Empty, 50),
            FormatoTxtContpaqi.Derecha(Entero(tipoOperacion, datos.Rfc), 2),
            FormatoTxtContpaqi.Texto(cuenta, 30),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(datos.TasaIva0), 1),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(datos.TasaIvaExento), 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto("0.0", 9),
            FormatoTxtContpaqi.Texto("0.0", 9),
            FormatoTxtContpaqi.Texto(tasaAsumida, 1),
            FormatoTxtContpaqi.Texto("0.0", 9),
            FormatoTxtContpaqi.Texto("0.0", 9),
            FormatoTxtContpaqi.Derecha(((int)datos.TipoTercero).ToString(CultureInfo.InvariantCulture), 2),
            FormatoTxtContpaqi.Texto(datos.IdFiscal, 50),
            FormatoTxtContpaqi.Texto(datos.NombreExtranjero, 200),
            FormatoTxtContpaqi.Texto(pais, 3),
            FormatoTxtContpaqi.Texto(string.Empty, 50),
            FormatoTxtContpaqi.Texto(string.Empty, 20),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(datos.TasaIva16), 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            FormatoTxtContpaqi.Texto(string.Empty, 10),
            FormatoTxtContpaqi.Texto(string.Empty, 20),
            FormatoTxtContpaqi.Texto(string.Empty, 10),
            FormatoTxtContpaqi.Texto(string.Empty, 20),
            FormatoTxtContpaqi.Derecha(string.Empty, 4),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Bandera(datos.TasaIva8), 1),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            Vacios(30, 7),
            FormatoTxtContpaqi.Texto(string.Empty, 10),
            FormatoTxtContpaqi.Texto(datos.CodigoPostal, 5));
    }

    /// <summary>
    /// C1 checks only Faltante, person code and account; clients have no country, tax flags or
    /// operation type, and the RFC gets 13 positions here against 20 in P1.
    /// </summary>
    private static string RenglonC1(ClientePadronTxt cliente)
    {
        var datos = cliente.Datos;
        Exigir(
            datos.Faltante is null,
            "un registro con faltantes no se escribe",
            datos.Rfc);

        var codigo = Requerido(datos.CodigoPersona, "código de persona", datos.Rfc);
        var cuenta = Requerido(cliente.CodigoCuenta, "cuenta", datos.Rfc);

        return FormatoTxtContpaqi.Renglon(
            "C1",
            FormatoTxtContpaqi.Derecha(codigo, 6),
            FormatoTxtContpaqi.Texto(datos.Nombre, 254),
            FormatoTxtContpaqi.Texto(datos.Rfc, 13),
            FormatoTxtContpaqi.Texto(string.Empty, 18),
            FormatoTxtContpaqi.Texto(FormatoTxtContpaqi.Fecha(datos.FechaRegistro), 8),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(cuenta, 30),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            FormatoTxtContpaqi.Texto(string.Empty, 10),
            FormatoTxtContpaqi.Texto(string.Empty, 50),
            FormatoTxtContpaqi.Derecha(string.Empty, 4),
            FormatoTxtContpaqi.Texto("0", 1),
            FormatoTxtContpaqi.Texto(string.Empty, 30),
            Vacios(30, 7),
            FormatoTxtContpaqi.Texto(string.Empty, 10),
            FormatoTxtContpaqi.Texto(datos.CodigoPostal, 5));
    }

    /// <summary>
    /// Vacios(30, 7) yields seven consecutive blank 30-wide fields as a single argument, standing
    /// for seven unused columns.
    /// </summary>
    private static string Vacios(int ancho, int cuantos)
    {
        return string.Concat(Enumerable.Repeat(FormatoTxtContpaqi.Texto(string.Empty, ancho), cuantos));
    }

    /// <summary>
    /// El país, si viene, debe ser un código ISO de dos letras mayúsculas ASCII; vacío se
    /// escribe como nulo.
    /// </summary>
    private static string? ValidarPais(string? pais, string rfc)
    {
        if (string.IsNullOrEmpty(pais))
        {
            return null;
        }

        // For example "MX" passes, while "mx", "MEX" or "M1" throw; accented or other non-ASCII
        // letters also fail IsAsciiLetterUpper.
        Exigir(
            pais.Length == 2 && pais.All(char.IsAsciiLetterUpper),
            "el país debe ser ISO de 2 letras",
            rfc);

        return pais;
    }

    /// <summary>
    /// Tipo de operación entero de hasta dos cifras.
    ///
    /// <para><c>NumberStyles.None</c> sólo acepta dígitos, sin signo, separadores ni
    /// símbolos; los blancos alrededor se quitan antes.</para>
    /// </summary>
    private static int Entero(string valor, string rfc)
    {
        // valor is already non-blank because Requerido ran first. For example " 85 " trims to 85
        // and passes, while "+5", "1,0", "100" or "-1" throw.
        Exigir(
            int.TryParse(valor.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var cantidad)
            && cantidad is >= 0 and <= 99,
            "el tipo de operación debe ser numérico de hasta dos cifras",
            rfc);

        return cantidad;
    }

    /// <summary>
    /// Same rule as the catalog writer's Requerido, but the message identifies the record by RFC
    /// instead of account code.
    /// </summary>
    private static string Requerido(string? valor, string campo, string rfc)
    {
        if (!string.IsNullOrWhiteSpace(valor))
        {
            return valor!.Trim();
        }

        throw Falta(campo, rfc);
    }

    private static void Exigir(bool condicion, string motivo, string rfc)
    {
        if (!condicion)
        {
            throw new InvalidOperationException($"Padrón {rfc}: {motivo}.");
        }
    }

    /// <summary>
    /// Falta returns the exception instead of throwing it, so callers write throw Falta(...) and
    /// the compiler knows that path ends.
    /// </summary>
    private static InvalidOperationException Falta(string campo, string rfc)
    {
        return new InvalidOperationException(
            $"Padrón {rfc}: falta el {campo}; el TXT del padrón no se escribe sin él.");
    }
}
