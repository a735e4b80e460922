using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Lo que comparten todos los armados de pólizas: el desglose de importes del CFDI, el reparto del
/// gasto o del ingreso por concepto, la forma de la nota de crédito, los movimientos listos para el
/// motor (convertidos y cuadrados), la cabecera de la póliza y el rechazo con su motivo.
/// </summary>
internal static class ArmadoComun
{
    public const string MotivoEligaBanco = "elige el banco";

    /// <summary>
    /// El motivo de rechazo cuando la póliza no cuadra y no es porque falte una cuenta.
    /// </summary>
    public const string MotivoNoCuadra = "la póliza no cuadra: el desglose del CFDI no suma su total (¿hay descuento sin conceptos cargados?)";

    /// <summary>
    /// El motivo de rechazo de una nota de crédito sin precedente del RFC: sin él no se sabe si sus
    /// importes van en negativo o con los lados invertidos.
    /// </summary>
    public const string MotivoFormaNota = "la nota de crédito no tiene precedente del RFC: no se sabe si sus importes van negativos o con los lados invertidos";

    public const string MotivoTipoPagoFalta = "indica el tipo de la póliza de pago (TipoPolizaPago en la petición)";

    internal const string MonedaMxn = "MXN";

    // Los largos de los campos de texto de la póliza.
    internal const int LongitudNombreCorto = 40;
    internal const int LongitudConcepto = 100;
    internal const int LongitudReferencia = 30;

    /// <summary>
    /// This is the most the balancing step will absorb, which is two cents across all rows.
    /// </summary>
    internal const decimal ToleranciaRedondeo = 0.02m;
    /// <summary>
    /// This is how far the total row may end up from its own conversion after balancing.
    /// </summary>
    internal const decimal ToleranciaTotal = 0.01m;

    /// <summary>El desglose del CFDI: subtotal, total, descuento, impuestos federales e impuestos locales.</summary>
    internal static Res<Importes> ImportesDelComprobante(CfdiDescargado cfdi,
                                                         IReadOnlyList<CfdiImpuesto> traslados,
                                                         IReadOnlyList<CfdiImpuesto> retenciones,
                                                         IReadOnlyList<ImpuestoLocalTrasladado>? locales)
    {
        // El total del comprobante es subtotal menos descuento, más traslados, menos retenciones y
        // más impuestos locales. Lo que falta para llegar es el descuento, que no viene en ningún
        // impuesto sino como atributo Descuento de los conceptos.
        decimal descuento = cfdi.Conceptos.Sum(c => c.Descuento ?? 0m);
        // The codes follow the SAT c_Impuesto catalog: 001 ISR, 002 IVA, 003 IEPS.
        decimal iva = Suma(traslados, "002");
        decimal ieps = Suma(traslados, "003");
        decimal retIva = Suma(retenciones, "002");
        decimal retIsr = Suma(retenciones, "001");
        // The check fires only when the total exceeds the federal breakdown by more than one cent.
        // For example, total 1,200, subtotal 1,000 and VAT 160 leave 40, which is rejected. A
        // total below the breakdown passes here and is caught later as an unbalanced entry.
        if (locales == null && cfdi.Total - cfdi.Subtotal - (iva + ieps) + (retIva + retIsr) + descuento > 0.01m)
        {
            // El total es mayor que el desglose federal: hay impuesto local que no se pasó al
            // armado, y no se mete a ciegas.
            return Res<Importes>.Mal(new Fallo("el CFDI trae impuesto local (implocal) que no se pasó al armado",
                [new FaltanteContabilizacion("impuesto local", "el total es mayor que el desglose federal; sin nombre e importe no se arma")]));
        }
        decimal locf = locales != null ? locales.Sum(l => l.Importe) : 0m;
        return Res<Importes>.Ok(new Importes(cfdi.Subtotal, cfdi.Total, descuento, iva, ieps, retIva, retIsr, locf, traslados, retenciones));
    }

    private static decimal Suma(IEnumerable<CfdiImpuesto> filas, string impuesto)
        => filas.Where(f => f.Impuesto == impuesto).Sum(f => f.Importe);

    /// <summary>
    /// El gasto o el ingreso: el importe total, partido en partidas por el código que pida la
    /// petición cuando trae reparto por concepto, o uno solo cuando no. Lo que el reparto no cubre
    /// queda en la partida de la cuenta que pidió la petición para ese papel.
    /// </summary>
    internal static Res<List<Renglon>> RenglonesDeResultado(Contexto x, PapelContable papel, bool cargo, decimal importeTotal,
                                                            Func<CfdiConcepto, decimal> importeDeConcepto)
    {
        PeticionPoliza peticion = x.Peticion;
        List<Renglon> renglones = new();
        // Lo que queda para la partida del total no es el importe total sino el total menos la
        // suma de lo repartido.
        decimal residual = importeTotal;
        if (peticion.RepartoGasto is { Count: > 0 })
        {
            // A split over concepts that were not loaded cannot be done, so the request is
            // rejected instead of putting everything in the residual.
            if (x.Cfdi.Conceptos.Count == 0)
            {
                return Res<List<Renglon>>.Mal(new Fallo(
                    $"no se puede repartir el {NombrePapel(papel)}: el CFDI no trae sus conceptos cargados",
                    [new FaltanteContabilizacion("conceptos del CFDI", "hay que cargar Conceptos (Include) para repartir")]));
            }

            List<(string Codigo, decimal Importe)> partidas = new();
            HashSet<int> vistos = new();
            foreach ((string concepto, string codigo) in peticion.RepartoGasto)
            {
                List<CfdiConcepto> encontrados = ConceptosDelReparto(x.Cfdi, concepto);
                // A single unknown key rejects the whole split, with no partial distribution.
                if (encontrados.Count == 0)
                {
                    return Res<List<Renglon>>.Mal(new Fallo(
                        $"el reparto menciona el concepto '{concepto}', que no está en el CFDI", []));
                }

                // The code is trimmed so that " 601" and "601" merge into one row.
                string codigoNormalizado = codigo.Trim();
                foreach (CfdiConcepto c in encontrados)
                {
                    // A concept reached twice is rejected, whether by two keys or by its number
                    // and its ClaveProdServ, so no amount is split twice.
                    if (!vistos.Add(c.NumConcepto))
                    {
                        return Res<List<Renglon>>.Mal(new Fallo(
                            $"el concepto {c.NumConcepto} está repartido dos veces", []));
                    }
                    decimal m = importeDeConcepto(c);
                    // Concepts with the same trimmed code add up into a single row, which keeps
                    // the position where that code first appeared.
                    int i = partidas.FindIndex(e => e.Codigo == codigoNormalizado);
                    if (i < 0) partidas.Add((codigoNormalizado, m));
                    else partidas[i] = (codigoNormalizado, partidas[i].Importe + m);
                }
            }
            foreach ((string codigo, decimal importe) in partidas)
            {
                // If the split adds up to more than the total, the residual becomes negative. It
                // then goes into the role's account as a negative amount on the same side.
                residual -= importe;
                // Un concepto con el importe en cero no es una partida.
                if (importe != 0m) renglones.Add(new Renglon(papel, codigo, null, cargo, importe));
            }
        }
        if (residual != 0m)
        {
            // When the request has no account for this role, the row is kept with no code.
            // Movimientos then rejects it and names the role.
            CuentaPedida? llave = peticion.Cuentas.TryGetValue(papel, out CuentaPedida? e) ? e : null;
            renglones.Add(new Renglon(papel, Limpia(llave?.Codigo), llave?.Segmento, cargo, residual));
        }
        return Res<List<Renglon>>.Ok(renglones);
    }

    private static List<CfdiConcepto> ConceptosDelReparto(CfdiDescargado cfdi, string clave)
    {
        // A numeric key is tried first as NumConcepto. Only if no concept has that number is it
        // compared with ClaveProdServ, trimmed and case-insensitive, so "2" means concept 2
        // whenever such a concept exists.
        if (int.TryParse(clave.Trim(), System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out int numero))
        {
            List<CfdiConcepto> porNumero = cfdi.Conceptos.Where(c => c.NumConcepto == numero).ToList();
            if (porNumero.Count > 0) return porNumero;
        }
        return cfdi.Conceptos.Where(c => string.Equals(c.ClaveProdServ?.Trim(), clave.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Cambio de forma de la nota de crédito: invertir los lados de toda la partida, o calcarla
    /// en negativo, sin perder la distribución por concepto ni por segmento.
    /// </summary>
    internal static List<Renglon> AplicarNota(List<Renglon> renglones, bool importesNegativos)
        => renglones.Select(r => importesNegativos
            ? r with { Original = -r.Original }
            : r with { Cargo = !r.Cargo }).ToList();

    internal static void AgregarSiHay(List<Renglon> renglones, string codigo, PapelContable papel, bool cargo, decimal original, bool total = false)
    {
        // Zero amounts add no row, which keeps empty rows out of the entry.
        if (original == 0m) return;
        renglones.Add(new Renglon(papel, codigo, null, cargo, original, total));
    }

    internal static string? Codigo(PeticionPoliza p, PapelContable papel)
    {
        if (!p.Cuentas.TryGetValue(papel, out CuentaPedida? c)) return null;
        return Limpia(c.Codigo);
    }

    internal static string? Limpia(string? codigo) => string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim();

    /// <summary>
    /// El banco de la cuenta de dinero: el que pidió la petición, o la cuenta de banco del
    /// precedente cuando lo hay.
    /// </summary>
    internal static string? BancoDe(PeticionPoliza p, PrecedenteCfdi? precedente)
    {
        string? codigo = Limpia(p.CodigoBanco);
        if (codigo != null) return codigo;
        // As a fallback, the first non-blank Banco account code among the precedent's entries is
        // used, in the order the dictionary enumerates them. The result is null if there is no
        // precedent or no such account.
        return precedente?.Cuentas.Where(kv => kv.Key.Papel == PapelContable.Banco).Select(kv => Limpia(kv.Value.Codigo)).FirstOrDefault(c => c != null);
    }

    /// <summary>
    /// Las partidas listas para el motor: un movimiento por renglón, con el código de la
    /// cuenta, el importe convertido y el de moneda extranjera, la referencia de la póliza y el
    /// segmento. Lo que no se puede armar se rechaza.
    /// </summary>
    internal static Res<List<MovimientoArmado>> Movimientos(Contexto x, IReadOnlyList<Renglon> renglones, DateTime fecha)
    {
        // The first row without an account rejects the whole entry before anything is converted.
        Renglon? huerfano = renglones.FirstOrDefault(r => r.Codigo == null);
        if (huerfano != null)
        {
            string nombre = "cuenta de " + NombrePapel(huerfano.Papel);
            return Res<List<MovimientoArmado>>.Mal(new Fallo($"falta la {nombre}",
                [new FaltanteContabilizacion(nombre, "la petición no la trae y el CFDI tiene importe en ese papel; no se supone")]));
        }

        List<MovimientoArmado> movimientos = new(renglones.Count);
        // -1 means no row is marked as the total. If several rows are marked, the last one is
        // checked.
        int total = -1;
        for (int i = 0; i < renglones.Count; i++)
        {
            Renglon r = renglones[i];
            // Each row is converted and rounded on its own. That is where the cent differences
            // that the balancing step absorbs come from.
            movimientos.Add(new MovimientoArmado(r.Papel, r.Codigo!, r.Cargo, x.Conv.A(r.Original), ImporteMe(r, x),
                                                 x.Referencia, x.ConceptoMovimiento, r.Segmento, x.NuevoGuid(), fecha, [x.Uuid], []));
            if (r.EsTotal) total = i;
        }
        // The difference is debits minus credits, so a positive difference is subtracted from a
        // debit or added to a credit.
        decimal diferencia = Diferencia(movimientos);
        if (diferencia != 0m)
        {
            if (Math.Abs(diferencia) > ToleranciaRedondeo)
            {
                // Dos centavos es el redondeo de convertir cada línea por separado; más que eso
                // es un desglose que no suma su total.
                return Res<List<MovimientoArmado>>.Mal(new Fallo(MotivoNoCuadra, []));
            }
            // The row with the largest absolute amount absorbs the difference, and on a tie the
            // earliest row wins. For example, with debits of 1,000.01 and 120.00 and a credit of
            // 1,120.00, the difference is 0.01, so the 1,000.01 debit becomes 1,000.00.
            int indice = Enumerable.Range(0, movimientos.Count).OrderByDescending(i => Math.Abs(movimientos[i].Importe)).First();
            MovimientoArmado m = movimientos[indice];
            movimientos[indice] = m with { Importe = m.Cargo ? m.Importe - diferencia : m.Importe + diferencia };
            if (Diferencia(movimientos) != 0m)
            {
                // Si el ajuste no alcanza para cuadrar, no se cuadra en silencio.
                return Res<List<MovimientoArmado>>.Mal(new Fallo(MotivoNoCuadra, []));
            }
        }
        // El renglón marcado como total no puede alejarse del importe convertido del CFDI por
        // el ajuste de redondeo.
        if (total >= 0)
        {
            // The adjustment may move a row by up to 0.02, but the total row may only drift 0.01
            // from its own conversion. So if the total row is the one that absorbed a 0.02
            // difference, the entry is rejected here.
            decimal debeSer = x.Conv.A(renglones[total].Original);
            if (Math.Abs(movimientos[total].Importe - debeSer) > ToleranciaTotal)
            {
                return Res<List<MovimientoArmado>>.Mal(new Fallo("el total armado no coincide con el total del CFDI", []));
            }
        }
        return Res<List<MovimientoArmado>>.Ok(movimientos);
    }

    internal static PolizaArmada Poliza(Contexto x, Spec spec, IReadOnlyList<MovimientoArmado> movimientos,
                                        IReadOnlyList<ImpuestoArmado> impuestos,
                                        IReadOnlyList<DevolucionIvaArmada> devoluciones,
                                        CausacionIvaArmada? causacion,
                                        IReadOnlyList<FaltanteContabilizacion> faltantes)
        => new(spec.Fecha, spec.Tipo, Recortar(spec.Concepto, LongitudConcepto), x.NuevoGuid(), spec.Forma, spec.Banco, [x.Uuid],
               movimientos, impuestos, devoluciones, causacion, [], null, faltantes, null);

    internal static ResultadoArmado Rechazar(CfdiDescargado cfdi, Fallo fallo)
        => new([], [new PolizaRechazada([cfdi.Uuid], fallo.Motivo, fallo.Faltantes)]);

    private static decimal Diferencia(IEnumerable<MovimientoArmado> movimientos)
        => movimientos.Sum(m => m.Cargo ? m.Importe : -m.Importe);

    /// <summary>
    /// El importe en moneda extranjera de un renglón: el original redondeado a centavos,
    /// y solo si la cuenta está dada de alta en esa moneda y esa es la moneda del CFDI.
    /// </summary>
    internal static decimal ImporteMe(Renglon r, Contexto x)
    {
        // Accounts missing from the map, or registered with no currency, carry no foreign-currency
        // amount.
        if (r.Codigo == null || !x.MonedaCuenta.TryGetValue(r.Codigo, out string? moneda) || moneda == null) return 0m;
        string m = moneda.Trim().ToUpperInvariant();
        // The foreign-currency amount is filled only when the account's currency is not MXN and
        // equals the CFDI's currency, which is already trimmed and in upper case.
        if (m == MonedaMxn || m != x.MonedaCfdi) return 0m;
        // The original amount, not converted, is rounded half away from zero: 123.455 becomes
        // 123.46.
        return Math.Round(r.Original, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El porcentaje de la tasa o cuota del impuesto, a dos decimales; cero si no trae tasa.
    /// </summary>
    internal static decimal Pct(CfdiImpuesto t)
        => t.TasaOCuota is { } v ? Math.Round(v * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// Exento gives 3, Cuota gives 2, and anything else, including a null factor, gives 1.
    /// </summary>
    internal static int FactorImpuesto(CfdiImpuesto t)
        => t.TipoFactor switch { "Exento" => 3, "Cuota" => 2, _ => 1 };

    /// <summary>
    /// El código y el concepto del IVA por la tasa. Una tasa que no sea 16, 8 ni 0 y no sea
    /// exenta no se adivina: no hay concepto.
    /// </summary>
    internal static (string Codigo, string Concepto)? ConceptoDeIva(string? tipoFactor, decimal pct)
    {
        // Exempt is checked before the rate, because an exempt tax with no rate gets 0 from Pct
        // and would otherwise be taken as the 0% rate.
        if (tipoFactor == "Exento") return ("205", "205.10");
        if (pct == 16m) return ("201", "201.03");
        if (pct == 8m) return ("202", "202.03");
        if (pct == 0m) return ("204", "204.01");
        return null;
    }

    /// <summary>El concepto del movimiento: el prefijo y, si lo hay, el nombre corto.</summary>
    internal static string ConceptoConNombre(string prefijo, string nombreCorto)
        => nombreCorto.Length == 0 ? prefijo : $"{prefijo} {nombreCorto}";

    /// <summary>La referencia de la póliza: la serie y el folio del CFDI, o el inicio del UUID, al largo del campo.</summary>
    internal static string ReferenciaDe(CfdiDescargado cfdi)
    {
        string folio = ((cfdi.Serie?.Trim() ?? "") + (cfdi.Folio?.Trim() ?? ""));
        // Series "A" with folio "123" gives "F-A123". With neither, the reference is the first 8
        // characters of the trimmed UUID, or the whole UUID if it is shorter.
        string referencia = folio.Length == 0 ? cfdi.Uuid.Trim()[..Math.Min(8, cfdi.Uuid.Trim().Length)] : "F-" + folio;
        return Recortar(referencia, LongitudReferencia);
    }

    internal static string NombrePapel(PapelContable papel) => papel switch
    {
        PapelContable.Proveedor => "proveedor",
        PapelContable.Cliente => "cliente",
        PapelContable.Banco => "banco",
        PapelContable.Gasto => "gasto",
        PapelContable.Ingreso => "ingreso",
        PapelContable.IvaAcreditablePagado => "IVA pagado",
        PapelContable.IvaAcreditablePendiente => "IVA pendiente",
        PapelContable.IvaImportacionPagado => "IVA de importación pagado",
        PapelContable.IvaImportacionPendiente => "IVA de importación pendiente",
        PapelContable.IepsAcreditablePagado => "IEPS acreditable pagado",
        PapelContable.IepsAcreditablePendiente => "IEPS acreditable pendiente",
        PapelContable.IvaTrasladadoCobrado => "IVA cobrado",
        PapelContable.IvaTrasladadoNoCobrado => "IVA no cobrado",
        PapelContable.IepsTrasladadoCobrado => "IEPS trasladado cobrado",
        PapelContable.IepsTrasladadoNoCobrado => "IEPS trasladado no cobrado",
        PapelContable.IvaRetenidoPorPagar => "IVA retenido por pagar",
        PapelContable.IsrRetenidoPorPagar => "ISR retenido por pagar",
        PapelContable.IvaRetenidoPendiente => "IVA retenido pendiente",
        PapelContable.IsrRetenidoPendiente => "ISR retenido pendiente",
        PapelContable.ImpuestosAFavor => "impuestos a favor",
        PapelContable.IvaRetenidoAFavor => "IVA retenido a favor",
        PapelContable.IsrRetenidoAFavor => "ISR retenido a favor",
        PapelContable.ObligacionNomina => "obligación de nómina",
        PapelContable.Nomina => "nómina",
        PapelContable.ImpuestosLocales => "impuestos locales",
        _ => papel.ToString()
    };

    /// <summary>
    /// A null type becomes empty, so it never equals "E".
    /// </summary>
    internal static string Tipo(CfdiDescargado cfdi) => (cfdi.TipoComprobante ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// The CFDI carries taxes but its breakdown (Impuestos) was not loaded, so the entry would lack
    /// their amounts.
    /// </summary>
    internal static bool SinDesgloseCargado(CfdiDescargado cfdi) =>
        cfdi.Impuestos.Count == 0 && cfdi.Total != cfdi.Subtotal
        && (cfdi.ImpuestosTrasladados is not (null or 0m) || cfdi.ImpuestosRetenidos is not (null or 0m));

    /// <summary>
    /// The text is cut at the field length with no marker.
    /// </summary>
    internal static string Recortar(string valor, int longitud) => valor.Length <= longitud ? valor : valor[..longitud];

    internal static string MonedaDe(CfdiDescargado cfdi)
    {
        // A CFDI without a currency is taken to be in pesos.
        string m = (cfdi.Moneda ?? "").Trim().ToUpperInvariant();
        return m.Length == 0 ? MonedaMxn : m;
    }

    /// <summary>
    /// Por qué no se puede armar: el motivo y, cuando se sabe qué falta, los faltantes.
    /// </summary>
    internal sealed record Fallo(string Motivo, IReadOnlyList<FaltanteContabilizacion> Faltantes);

    /// <summary>El resultado de un paso del armado: el valor o la falla.</summary>
    internal sealed record Res<T>(T? Valor, Fallo? Error) where T : class
    {
        public static Res<T> Ok(T valor) => new(valor, null);
        public static Res<T> Mal(Fallo error) => new(null, error);
    }

    /// <summary>El desglose de importes del CFDI.</summary>
    internal sealed record Importes(decimal Subtotal, decimal Total, decimal Descuento,
                                    decimal Iva, decimal Ieps, decimal RetIva, decimal RetIsr, decimal Locales,
                                    IReadOnlyList<CfdiImpuesto> Traslados, IReadOnlyList<CfdiImpuesto> Retenciones);

    /// <summary>
    /// Una partida antes de convertirla: el papel, la cuenta (o ninguna si falta), el segmento,
    /// el sentido, el importe en la moneda original y si es el renglón del total.
    /// </summary>
    internal sealed record Renglon(PapelContable Papel, string? Codigo, string? Segmento, bool Cargo, decimal Original,
                                   bool EsTotal = false);

    /// <summary>
    /// Lo que define la cabecera de la póliza: la fecha, el tipo y el concepto, la forma y el
    /// banco, y si el armado es un pago.
    /// </summary>
    internal sealed record Spec(DateTime Fecha, int Tipo, string Concepto, FormaPoliza Forma, string? Banco, bool EsPago);

    /// <summary>
    /// Todo lo que necesita un armado para trabajar: el CFDI y sus importes, la conversión de
    /// moneda, la petición, el precedente, las monedas en que están dadas de alta las cuentas,
    /// el generador de identificadores, los impuestos locales, el proveedor y el nombre de la
    /// contraparte.
    /// </summary>
    internal sealed record Contexto(CfdiDescargado Cfdi, Importes Imp, Conversion Conv, PeticionPoliza Peticion,
                                    PrecedenteCfdi? Precedente, IReadOnlyDictionary<string, string?> MonedaCuenta,
                                    Func<Guid> NuevoGuid, IReadOnlyList<ImpuestoLocalTrasladado>? Locales,
                                    string? CodigoProveedor, string? NombreContraparte)
    {
        /// <summary>
        /// The UUID is trimmed here, and the movements and the entry use it in this form.
        /// </summary>
        public string Uuid => Cfdi.Uuid.Trim();

        /// <summary>Si es una nota de crédito o de débito (TipoDeComprobante E).</summary>
        public bool EsNota => Tipo(Cfdi) == "E";
        public string MonedaCfdi => MonedaDe(Cfdi);

        /// <summary>La referencia de la póliza, sacada de la serie y el folio del CFDI.</summary>
        public string Referencia => ReferenciaDe(Cfdi);

        /// <summary>
        /// El nombre de la contraparte, recortado al largo del nombre corto.
        /// </summary>
        public string NombreCorto => Recortar((NombreContraparte ?? "").Trim(), ArmadoComun.LongitudNombreCorto);

        /// <summary>
        /// El concepto de los movimientos: el nombre de la contraparte, recortado al largo del
        /// <i>concepto del movimiento</i> (100 caracteres), no al del nombre corto.
        /// </summary>
        public string ConceptoMovimiento => Recortar((NombreContraparte ?? "").Trim(), ArmadoComun.LongitudConcepto);
    }

    /// <summary>La conversión de moneda del CFDI a la moneda contable.</summary>
    internal sealed record Conversion(decimal TipoCambio)
    {
        /// <summary>El importe en la moneda contable: el original por el tipo de cambio, a centavos.</summary>
        public decimal A(decimal importe) => Math.Round(importe * TipoCambio, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// De dónde sale la conversión: 1 si el CFDI ya viene en pesos, el tipo de cambio del
        /// CFDI si es mayor que cero, y ninguna si la moneda es extranjera y no trae tipo de
        /// cambio (no se inventa).
        /// </summary>
        public static Conversion? Desde(CfdiDescargado cfdi)
        {
            // A CFDI in pesos always converts at 1, even if it carries an exchange rate.
            if (ArmadoComun.MonedaDe(cfdi) == ArmadoComun.MonedaMxn) return new Conversion(1m);
            // A missing rate, or one that is zero or negative, gives no conversion instead of an
            // assumed rate.
            return cfdi.TipoCambio is > 0m ? new Conversion(cfdi.TipoCambio.Value) : null;
        }
    }
}
