using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Traduce una poliza armada a las lineas del importador de polizas de
/// Contpaqi Contabilidad, que recibe los registros con un identificador de dos
/// caracteres y los campos separados por un espacio. Cada campo se rellena hasta
/// un ancho fijo.
/// </summary>
public static class EscritorTxtPolizasContpaqi
{
    /// <summary>
    /// Written in every P line as a three-wide, right-aligned number directly after the concept.
    /// </summary>
    private const int SistemaOrigen = 12;

    /// <summary>
    /// Runs once before the class is first used, so registration always precedes every GetEncoding
    /// call.
    /// </summary>
    static EscritorTxtPolizasContpaqi()
    {
        // Sin este proveedor, GetEncoding(1252) falla en tiempo de ejecucion.
        // Aqui es indispensable porque el importador de Contpaqi trata el archivo
        // como codificacion ANSI de Windows, donde los acentos son un solo byte.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Produce el archivo completo de una carga de polizas. Los renglones se
    /// separan por CRLF porque lo escribe para Windows y lo importa Contpaqi.
    /// La codificacion es Windows-1252 (ANSI): el importador de Contpaqi trata el
    /// archivo como ASCII extendido, donde cada acento es un solo byte, no el par
    /// UTF-8 de dos bytes que escribiria Encoding.UTF8.
    /// </summary>
    public static byte[] Escribir(IReadOnlyList<PolizaArmada> polizas)
    {
        var sb = new StringBuilder();
        foreach (var linea in Lineas(polizas))
        {
            // Every line, the last one included, ends in CRLF. An empty list yields an empty
            // array.
            sb.Append(linea).Append("\r\n");
        }

        // Code page 1252 is single-byte, so the array has one byte per character of the text.
        return Encoding.GetEncoding(1252).GetBytes(sb.ToString());
    }

    /// <summary>Las lineas de la carga, antes de convertirlas a bytes.</summary>
    public static IReadOnlyList<string> Lineas(IReadOnlyList<PolizaArmada> polizas)
    {
        var lineas = new List<string>();
        foreach (var poliza in polizas)
        {
            EscribirPoliza(poliza, lineas);
        }

        return lineas;
    }

    private static void EscribirPoliza(PolizaArmada poliza, List<string> lineas)
    {
        lineas.Add(Poliza(poliza));
        if (poliza.DocumentoBancario is { } banco)
        {
            lineas.Add(DocumentoBancario(banco));
        }

        // El renglon R con el ejercicio y el periodo de la causacion va una sola vez,
        // tras el primer movimiento de banco.
        var rBanco = false;
        // Zero-amount movements are dropped together with their AM and AP lines. If every bank
        // movement is zero, the R line never appears, even though E, D and C still do.
        foreach (var mov in poliza.Movimientos.Where(m => m.Importe != 0))
        {
            lineas.Add(Movimiento(mov));
            if (poliza.Causacion is { } cRen && !rBanco && mov.Papel is PapelContable.Banco)
            {
                lineas.Add(RenglonR(cRen));
                rBanco = true;
            }
            foreach (var uuid in mov.UuidsAsociados)
            {
                // AM lines attach to the M1 line just written above them.
                lineas.Add(Renglon("AM", Texto(Uuid(uuid), 36)));
            }
            foreach (var nodo in mov.NodosPago)
            {
                lineas.Add(NodoPago(nodo, mov.Guid));
            }
        }

        foreach (var imp in poliza.Impuestos)
        {
            lineas.Add(Impuesto(imp));
        }

        // La causacion de IVA va en los renglones E, D y C.
        if (poliza.Causacion is { } cauR)
        {
            // The E line carries a single blank field 20 characters wide.
            lineas.Add(Renglon("E", Texto(string.Empty, 20)));
            lineas.Add(CausacionDeIva(cauR));
            lineas.Add(TotalesC(cauR));
        }

        foreach (var drv in poliza.DevolucionesIva)
        {
            // Each refund writes W2 and then V, always as a pair.
            lineas.Add(DevolucionW2(drv));
            lineas.Add(Proveedor(drv));
        }

        foreach (var uuid in poliza.Uuids)
        {
            lineas.Add(Renglon("AD", Texto(Uuid(uuid), 36)));
        }

        // Las asociaciones de nodo de pago que pertenecen a la poliza en si, no a un
        // movimiento concreto. El GUID de referencia es el de la poliza.
        foreach (var nodo in poliza.NodosPagoPoliza)
        {
            lineas.Add(NodoPago(nodo, poliza.Guid));
        }
    }

    // Linea P que abre una poliza de carga: fecha, tipo de poliza, origenes y,
    // por ultimo, el concepto y el GUID identificador de la poliza.
    private static string Poliza(PolizaArmada p)
    {
        // The concept has no separator, so its 100 characters run straight into the origin number.
        // Counting the three-character opening, a P line is 185 characters long.
        return Renglon("P",
            Texto(Fecha(p.Fecha), 8),
            Entero(p.TipoPoliza, 4),
            Entero(0, 9),
            Texto("1", 1),
            Texto("0", 10))
        + Texto(p.Concepto, 100, conSeparador: false)
        + Entero(SistemaOrigen, 3)
        + Texto(Bandera(false), 1)
        + Texto("0", 1)
        + Texto(GuidTxt(p.Guid), 36);
    }

    // Movimiento contable (renglon M1) de la poliza en curso.
    private static string Movimiento(MovimientoArmado m)
    {
        return Renglon("M1",
            Texto(m.CodigoCuenta, 30),
            Texto(m.Referencia, 30),
            Texto(m.Cargo ? "0" : "1", 1),
            Importe(m.Importe, 20),
            Texto("0", 10),
            Importe(m.ImporteME, 20),
            Texto(m.Concepto, 100),
            Entero(m.Segmento, 4),
            Texto(GuidTxt(m.Guid), 36),
            Texto(Fecha(m.FechaAplicacion), 8));
    }

    // Asociacion (renglon AP) entre un nodo de pago del complemento y el
    // movimiento contable o la poliza que cobra o paga esa parcialidad.
    private static string NodoPago(AsociacionNodoPago nodo, Guid guidReferencia)
    {
        // The caller passes either the movement GUID or, for links that belong to the entry
        // itself, the entry GUID.
        return Renglon("AP",
            Texto(Uuid(nodo.UuidRep), 36),
            Entero(nodo.NumNodoPago, 2),
            Texto(GuidTxt(guidReferencia), 36),     // referencia
            Texto("Contabilidad", 30));
    }

    // Renglon R con el ejercicio y el periodo de la causacion.
    private static string RenglonR(CausacionIvaArmada c)
    {
        return Renglon("R",
            Texto(c.Ejercicio.ToString(CultureInfo.InvariantCulture), 4),
            Texto(c.Periodo.ToString(CultureInfo.InvariantCulture), 2));
    }

    // Renglon D con el desglose de IVA: la suma de las bases y, para las tasas 16
    // y 8, el total, la base y el IVA. El resto de las cantidades va en cero.
    private static string CausacionDeIva(CausacionIvaArmada c)
    {
        // Example: bases of 100, 50, 20 and 10 give a subtotal of 180.
        return Renglon("D",
            Importe(0m, 20),
            Importe(0m, 20),
            Importe(c.BaseTasa16 + c.BaseTasa8 + c.BaseTasa0 + c.BaseTasaExento, 20), // subtotal
            Texto("0", 1),
            Texto("1", 1),
            Importe(c.TotTasa16, 20),
            Importe(c.BaseTasa16, 20),
            Importe(c.IvaTasa16, 20),
            Importe(0m, 20), Importe(0m, 20),
            Importe(0m, 20),
            Importe(0m, 20),
            Importe(0m, 20),
            Importe(c.TotTasa8, 20),
            Importe(c.BaseTasa8, 20),
            Importe(c.IvaTasa8, 20),
            Importe(0m, 20));
    }

    // Renglon C con el total y la base de la tasa 0 y de lo exento; el resto de
    // las cantidades va en cero.
    private static string TotalesC(CausacionIvaArmada c)
    {
        return Renglon("C",
            Texto("1", 1),
            Importe(0m, 20), Importe(0m, 20), Importe(0m, 20), Importe(0m, 20),
            Importe(0m, 20), Importe(0m, 20),
            Importe(c.TotTasa0, 20), Importe(c.BaseTasa0, 20),
            Importe(c.TotTasaExento, 20), Importe(c.BaseTasaExento, 20),
            Importe(0m, 20), Importe(0m, 20), Importe(0m, 20), Importe(0m, 20), Importe(0m, 20), Importe(0m, 20),
            Texto("0", 1),
            Texto("0", 1),
            Importe(0m, 20));
    }

    // Linea I que complementa la captura del impuesto: apunta al proveedor o
    // cliente por codigo y al movimiento concreto que lo origina a traves de su
    // GUID.
    private static string Impuesto(ImpuestoArmado i)
    {
        // Each enum below goes in a one-character field, and Texto keeps only the first character,
        // so these values must stay between 0 and 9.
        return Renglon("I",
            Entero(i.CodigoPersona, 6),
            Texto(i.Ejercicio.ToString(CultureInfo.InvariantCulture), 4),
            Texto(i.Periodo.ToString(CultureInfo.InvariantCulture), 2),
            Texto(i.CodigoCuenta, 30),
            Texto(Bandera(i.AplicaImpuesto), 1),
            Texto(i.Serie, 15),
            Entero(i.Folio, 8),
            Texto(i.Referencia, 30),
            Texto(Uuid(i.Uuid), 36),
            Texto(((int)i.Origen).ToString(CultureInfo.InvariantCulture), 1),
            Texto(Bandera(i.Computable), 1),
            Texto(((int)i.TipoMovimiento).ToString(CultureInfo.InvariantCulture), 1),
            Texto(((int)i.TipoFactor).ToString(CultureInfo.InvariantCulture), 1),
            Texto(((int)i.Impuesto).ToString(CultureInfo.InvariantCulture), 1),
            Texto(((int)i.ObjetoImpuesto).ToString(CultureInfo.InvariantCulture), 1),
            Texto(i.NombreImpLocal, 30),
            Importe(i.TasaOCuota, 9),
            Importe(i.ImpBase, 20),
            Importe(i.ImpImpuesto, 20),
            Importe(i.ImpTotal, 20),
            Texto(Bandera(i.Desglosado), 1),
            Importe(i.IvaNoAcred, 20),
            Importe(i.AcumulaIetu, 20),
            Texto(string.Empty, 20),
            Importe(i.IetuDeducible, 20),
            Texto("0", 1),
            Importe(0m, 20),
            Texto(GuidTxt(i.GuidMov), 36),
            Texto(i.GuidMovPadre is { } padre ? GuidTxt(padre) : null, 36),
            Texto("0", 1),
            Texto(i.ConceptoIva, 20),
            Texto(i.SubconceptoIva, 20),
            Texto(i.ClasificadorIva, 20),
            Importe(i.ProporcionDiot, 9),
            Entero(i.DeducibleDiot, 2));
    }

    // Renglon W2 con el IETU deducible de una devolucion de IVA.
    private static string DevolucionW2(DevolucionIvaArmada d)
    {
        return Renglon("W2",
            Importe(d.IetuDeducible, 20),
            Importe(0m, 20),
            Texto("0", 1),
            Texto(string.Empty, 20));
    }

    // Renglon V con el proveedor y el detalle de IVA de una devolucion de IVA.
    private static string Proveedor(DevolucionIvaArmada d)
    {
        return Renglon("V",
            Entero(d.CodigoProveedor, 6),
            Importe(d.ImpTotal, 20),
            Importe(d.PorIva, 9),
            Importe(d.ImpBase, 20),
            Importe(d.ImpIva, 20),
            Texto(Bandera(d.CausaIva), 1),
            Texto(Bandera(d.ExentoIva), 1),
            Texto(d.Serie, 15),
            Entero(d.Folio, 8),
            Texto(d.Referencia, 30),
            Importe(d.OtrosImptos, 20),
            Importe(d.ImpSinRet, 20),
            Importe(d.IvaRetenido, 20),
            Importe(d.IsrRetenido, 20),
            Importe(d.GranTotal, 20),
            Texto(d.Ejercicio.ToString(CultureInfo.InvariantCulture), 4),
            Entero(d.Periodo, 4),
            Texto(d.CodigoCuenta, 30),
            Importe(d.IvaPagNoAcred, 20),
            Texto(Uuid(d.Uuid), 36),
            Texto(d.Rfc, 13),
            Importe(d.Ieps, 20));
    }

    // Espacio de movimiento de banco: un cheque o una transferencia electronica.
    private static string DocumentoBancario(DocumentoBancarioArmado d)
    {
        // The switch compares the type ordinally and case-sensitively, so only "CH" and "EG" pass.
        // Anything else throws ArgumentException.
        switch (d.Tipo)
        {
            // El cheque (CH) lleva la cuenta destino y luego el banco destino.
            case "CH":
                return Renglon("CH",
                    Texto(d.IdDocumentoDe.ToString(CultureInfo.InvariantCulture), 5),
                    Texto(d.TipoDocumento, 30),
                    Texto(d.Folio, 20),
                    Texto(Fecha(d.Fecha), 8),
                    Texto(Fecha(d.Fecha), 8),
                    Texto(d.CodigoPersona, 6),
                    Texto(d.Beneficiario, 200),
                    Texto(d.ClaveCuentaCheques, 20),
                    Texto(d.CodigoMoneda, 4),
                    Importe(d.Total, 20),
                    Texto(d.Referencia, 20),
                    Texto(d.Origen.ToString(CultureInfo.InvariantCulture), 5),
                    Texto(d.CuentaDestino, 30),
                    Texto(d.BancoDestino, 5),
                    Texto(GuidTxt(d.Guid), 36),
                    Texto(string.Empty, 13),
                    Texto(string.Empty, 5),
                    Importe(d.TipoCambio, 20),
                    Texto(Uuid(d.UuidRep), 36),
                    Texto(d.NodoPago?.ToString(CultureInfo.InvariantCulture), 3),
                    Texto(string.Empty, 4),
                    Texto(string.Empty, 5));

            // La transferencia electronica (EG) lleva el banco destino y luego la cuenta destino.
            case "EG":
                return Renglon("EG",
                    Texto(d.IdDocumentoDe.ToString(CultureInfo.InvariantCulture), 5),
                    Texto(d.TipoDocumento, 30),
                    Texto(d.Folio, 20),
                    Texto(Fecha(d.Fecha), 8),
                    Texto(Fecha(d.Fecha), 8),
                    Texto(d.CodigoPersona, 6),
                    Texto(d.Beneficiario, 200),
                    Texto(d.ClaveCuentaCheques, 20),
                    Texto(d.CodigoMoneda, 4),
                    Importe(d.Total, 20),
                    Texto(d.Referencia, 20),
                    Texto(d.Origen.ToString(CultureInfo.InvariantCulture), 5),
                    Texto(d.BancoDestino, 30),
                    Texto(d.CuentaDestino, 30),
                    Texto(string.Empty, 5),
                    Texto(GuidTxt(d.Guid), 36),
                    Texto(string.Empty, 13),
                    Texto(string.Empty, 60),
                    Importe(d.TipoCambio, 20),
                    Texto(Uuid(d.UuidRep), 36),
                    Texto(d.NodoPago?.ToString(CultureInfo.InvariantCulture), 3),
                    Texto(string.Empty, 4),
                    Texto(string.Empty, 5));

            default:
                throw new ArgumentException($"Tipo de documento bancario no soportado: {d.Tipo}", nameof(d));
        }
    }

    /// <summary>
    /// Arma una linea: el identificador de dos caracteres y cada campo. Cada campo
    /// se entrega ya rellenado hasta su ancho fijo y con su separador, asi que aqui
    /// solo se concatenan, sin volver a llenar ni agregar un espacio final.
    /// </summary>
    private static string Renglon(string tipo, params string[] campos)
    {
        // One-character types are padded to two, so data always starts in the fourth column: "P"
        // becomes "P  " and "M1" becomes "M1 ". Each field brings its own separator, so the line
        // still ends with a space.
        return tipo.PadRight(2) + " " + string.Concat(campos);
    }

    // Campo de texto: se recorta si excede el ancho y se rellena por la derecha
    // hasta el ancho fijo. Inmediatamente despues lleva el separador de un espacio
    // que delimita el campo.
    private static string Texto(string? valor, int ancho, bool conSeparador = true)
    {
        var v = valor ?? string.Empty;
        if (v.Length > ancho)
        {
            // Over-long text is cut silently: a 40-character reference in a 30-wide field keeps
            // its first 30 characters.
            v = v[..ancho];
        }

        return v.PadRight(ancho) + (conSeparador ? " " : string.Empty);
    }

    // Campo numerico: se rellena por la izquierda hasta el ancho fijo y luego va
    // el separador de un espacio.
    private static string Entero(int valor, int ancho) => Derecha(valor.ToString(CultureInfo.InvariantCulture), ancho);

    private static string Entero(string valor, int ancho) => Derecha(valor, ancho);

    private static string Derecha(string valor, int ancho)
    {
        var v = valor ?? string.Empty;
        if (v.Length > ancho)
        {
            // The left part is kept, so an oversized number loses its low digits: 12345 in width 3
            // becomes "123".
            v = v[..ancho];
        }

        return v.PadLeft(ancho) + " ";
    }

    // Importe con punto decimal (cultura invariante): Contpaqi no acepta la coma.
    private static string Importe(decimal valor, int ancho)
    {
        // At least one and at most four decimals, with no thousands separator. For example, 1500
        // gives "1500.0", 12.5 gives "12.5" and 0.123456 gives "0.1235". Unlike Entero, amounts
        // are padded on the right.
        return Texto(valor.ToString("0.0###", CultureInfo.InvariantCulture), ancho);
    }

    // YYYYMMDD, sin guiones, que es como Contpaqi toma las fechas.
    private static string Fecha(DateTime fecha) => fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    // 1 o 0.
    private static string Bandera(bool valor) => valor ? "1" : "0";

    // El GUID va en mayusculas.
    private static string GuidTxt(Guid valor) => valor.ToString("D").ToUpperInvariant();

    // Los UUID en mayusculas.
    private static string Uuid(string valor) => (valor ?? string.Empty).ToUpperInvariant();
}
