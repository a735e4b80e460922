/*
 * Builds the monthly third-party report from an IVA determination result. It filters the received
 * rows, fixes an operation type for each supplier and regime, and adds up amounts per (RFC,
 * operation type) bucket. Countable imports fold into one row, which can be split among listed
 * suppliers. Each resulting row is then either kept for the file or set aside with a reason.
 * Helpers change RenglonDiot and MontosRubroDiot objects in place, and the result carries a
 * reconciliation against the determination, notices for the preparer and the rounding residue of
 * creditable IVA in whole pesos.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Arma la DIOT del mes: toma los renglones recibidos de la determinación de IVA,
/// los agrupa por proveedor y tipo de operación, reparte el IVA de las
/// importaciones entre los proveedores del reparto y lo cuadra contra la
/// determinación.
/// </summary>
public static class ArmadorDiot
{
    /// <summary>Redondeo de montos a pesos enteros (regla del SAT para la DIOT).</summary>
    public static decimal Pesos(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// IVA de las importaciones que cuentan en la determinación del mes: es el
    /// saldo a repartir entre los proveedores del reparto.
    /// </summary>
    public static decimal IvaImportacion(ResultadoDeterminacion det) =>
        det.Renglones
           .Where(x => x.Renglon.Origen == OrigenRenglonIva.Importacion && x.Cuenta)
           .Sum(x => x.Renglon.Iva16);

    /// <summary>
    /// The steps depend on their order: step 2 must fill operacionPorEnvio before step 3 looks up
    /// every row by the same key, the import row must exist before the split in 4b, and accounting
    /// codes are attached only after rows are sorted into kept and excluded.
    /// </summary>
    public static ResultadoDiot Armar(EntradaDiot e)
    {
        var det = e.Determinacion;
        var avisos = new List<AvisoDiot>();
        // An open month still produces the full result; the only difference is this preview
        // notice, added first.
        if (!e.Cerrado)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.MesAbierto,
                "El mes está abierto: lo que ves es una vista previa. Cierra la determinación para bajar el archivo de la DIOT."));

        // ── 1. Renglones recibidos ──
        var recibidos = det.Renglones.Where(x => x.Renglon.Lado == LadoIva.Recibido).ToList();

        // Counts distinct UUIDs, not rows; for example three rows without an exchange rate from
        // two CFDIs give 2.
        int sinSaldo = recibidos.Where(x => x.Renglon.SinTipoCambio)
                                .Select(x => x.Renglon.Uuid).Distinct().Count();
        if (sinSaldo > 0)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.SinTipoCambio, TextosDiot.SinTipoCambio(sinSaldo)));
        // Rows without an exchange rate or with an invalid equivalence are dropped from every
        // later step; only the first kind feeds the sinSaldo count above.
        recibidos = recibidos.Where(
            x => !x.Renglon.SinTipoCambio && !x.Renglon.EquivalenciaInvalida).ToList();

        // Imports are separated before step 2, so they never get a supplier operation type; they
        // go to step 4 with type "07". This list still includes non-counting imports, which are
        // filtered out later.
        var importaciones = recibidos.Where(
            x => x.Renglon.Origen == OrigenRenglonIva.Importacion).ToList();
        recibidos = recibidos.Where(
            x => x.Renglon.Origen != OrigenRenglonIva.Importacion).ToList();

        // ── 2. Tipo de operación por proveedor y régimen ──
        var operacionPorEnvio = new Dictionary<(string Rfc, string Regimen), string>();
        var sinRevisar = new List<OperacionSinRevisar>();
        // The key pairs the normalized RFC with the CFDI's regime (empty when unmapped), so one
        // supplier under two regimes can end up with two operation types and two buckets.
        foreach (var grupo in recibidos.GroupBy(x => (Rfc: Rfc(x.Renglon), Regimen: Regimen(e, x.Renglon.CfdiId))))
        {
            // For an RFC not in e.Terceros the fallback has an empty OperacionPorRegimen, so such
            // groups take the suggestion branch.
            var t = Tercero(e, grupo.Key.Rfc);
            // A stored operation type is used only when the catalog accepts it for this
            // third-party type; otherwise it is treated as missing.
            if (t.OperacionPorRegimen.TryGetValue(grupo.Key.Regimen, out var clave)
                && CatalogoDiot.OperacionValida(t.Tipo, clave))
            {
                operacionPorEnvio[grupo.Key] = clave;
            }
            else
            {
                // The suggestion depends on the third-party type, the regime and whether any CFDI
                // in the group has ISR withheld.
                var sugerida = DeductorTerceroDiot.TipoOperacion(t.Tipo, grupo.Key.Regimen,
                    grupo.Any(x => e.CfdisConRetencionIsr.Contains(x.Renglon.CfdiId)));
                operacionPorEnvio[grupo.Key] = sugerida;
                // Each suggested type is recorded so the preparer is told how many supplier/regime
                // pairs still need review.
                sinRevisar.Add(new OperacionSinRevisar(grupo.Key.Rfc, grupo.Key.Regimen, sugerida));
            }
        }

        // ── 3. Repartir por proveedor + operación ──
        var porEnvio = new Dictionary<(string Rfc, string Tipo), RenglonDiot>();
        var fuera = new List<FueraDiot>();
        // Amounts at rates without a column, accumulated per bucket together with the latest
        // counterpart name seen.
        var sinMapeo = new Dictionary<(string Rfc, string Tipo), (decimal Val, decimal Aco, decimal NoA, decimal NoC, string Nombre)>();
        // Both sets hold CFDI ids, so the notices count distinct CFDIs rather than rows.
        var notasExcluidas = new HashSet<int>();
        var excluidos = new HashSet<int>();

        foreach (var x in recibidos)
        {
            var r = x.Renglon;
            var rfc = Rfc(r);
            // This lookup cannot miss, because step 2 grouped this same list with the same Rfc and
            // Regimen functions.
            var tipo = operacionPorEnvio[(rfc, Regimen(e, r.CfdiId))];
            var k = (rfc, tipo);

            // A non-counting credit note (negative sign) is skipped entirely. Other non-counting
            // rows still accumulate, with their IVA sent to NoAcreditableRequisitos inside
            // Acumular.
            if (!x.Cuenta)
            {
                if (r.Signo < 0)
                {
                    notasExcluidas.Add(r.CfdiId);
                    continue;
                }
                excluidos.Add(r.CfdiId);
            }

            if (!porEnvio.TryGetValue(k, out var d))
            {
                // The bucket's name comes from the first row that creates it.
                d = new RenglonDiot { Tercero = Tercero(e, rfc), TipoOperacion = tipo, Nombre = r.NombreContraparte };
                porEnvio[k] = d;
            }
            d.CfdiIds.Add(r.CfdiId);

            // Acumular changes d in place and returns only the share at other rates, or null when
            // there is none.
            var m = Acumular(d, x, MetodoEfectivo(det.Metodo));
            if (m is { } mt)
            {
                // GetValueOrDefault yields an all-zero tuple on the first hit, so the sums start
                // from zero.
                var s = sinMapeo.GetValueOrDefault(k);
                sinMapeo[k] = (s.Val + mt.Valor, s.Aco + mt.Acreditable, s.NoA + mt.NoAcreditable,
                               s.NoC + mt.NoCumple, r.NombreContraparte);
            }
        }

        // ── 4. Importaciones: un solo renglón con el proveedor de importaciones ──
        var proveedorImportacion = e.ProveedorImportacion
            ?? new DatosTerceroDiot("XEXX010101000", TipoTerceroDiot.Extranjero, null,
                null, null, null, null, "01", new Dictionary<string, string>(StringComparer.Ordinal));
        // Only counting imports enter the import row; non-counting ones are dropped here.
        var impRenglones = importaciones.Where(x => x.Cuenta).ToList();
        RenglonDiot? impReparto = null;
        if (impRenglones.Count > 0)
        {
            // EsImportacion marks this row and the split rows, which leaves them out of the
            // per-RFC notices and code assignment later on.
            impReparto = new RenglonDiot
            {
                Tercero = proveedorImportacion,
                TipoOperacion = "07",
                Nombre = proveedorImportacion.NombreExtranjero ?? "Proveedor de importaciones",
                EsImportacion = true
            };
            var ahorro = impReparto;
            var met = MetodoEfectivo(det.Metodo);
            foreach (var x in impRenglones)
            {
                ahorro.CfdiIds.Add(x.Renglon.CfdiId);
                var m = ahorro.Rubros[RubroDiot.ImportacionBienes16];
                // Unlike Base, this adds the signed base straight to Valor. A base of 1000 with
                // Signo -1 and Fraccion 1 lowers Valor by 1000 instead of raising Devoluciones.
                m.Valor += x.Renglon.Base16 * x.Renglon.Signo * x.Renglon.Fraccion;
                ahorro.Iva16 += x.Renglon.Iva16 * x.Renglon.Signo * x.Renglon.Fraccion;
                // Deferred IVA counts as creditable, and the destination is first adjusted by the
                // determination method.
                Repartir(m, met(x.Renglon.Destino), x.Acreditable + x.Diferido, x.NoAcreditable);
            }
        }

        // ── 4b. Reparto del IVA de importación entre proveedores ──
        // Cada proveedor, ordenado por su código contable, se lleva la fracción de
        // su IVA sobre el saldo; lo que falta por redondeo se ajusta al final.
        var repartoImportacion = new List<RenglonDiot>();
        // Proveedores del reparto cuyos datos fiscales no se encontraron.
        var sinDatos = new HashSet<RenglonDiot>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var conta = e.Contabilidad;
        // True when accounting data was supplied but not read; it decides between the "no name"
        // and "no data" texts for split suppliers.
        bool contaAbierta = conta != null && conta.Estado != EstadoContableDiot.Leida;
        var reparto = e.Reparto;
        if (reparto != null && reparto.Count > 0)
        {
            // The balance is recomputed from the determination's countable import rows, not taken
            // from impReparto.
            decimal saldo = IvaImportacion(det);
            decimal suma = reparto.Sum(p => p.Iva);
            // Más de lo pagado en el mes, o sin nada que repartir: no hay reparto
            // posible y el IVA completo se queda donde está.
            if (suma > saldo || impReparto == null || saldo <= 0m)
            {
                // No split is made, and the import row stays exactly as built in step 4.
                avisos.Add(new AvisoDiot(TipoAvisoDiot.RepartoExcedeSaldo,
                    TextosDiot.RepartoExcedeSaldo(suma, saldo)));
            }
            else
            {
                // The origin amounts are captured before the split; in the remainder branch the
                // rubro is later replaced with a new object rather than changed.
                var rubroOrigen = impReparto.Rubros[RubroDiot.ImportacionBienes16];
                decimal ivaOrigen = impReparto.Iva16;
                var repartido = new MontosRubroDiot();
                decimal ivaRepartido = 0m;
                // Ordinal order by code fixes which supplier comes last and absorbs the rounding
                // difference when the whole balance is split.
                foreach (var p in reparto.OrderBy(p => p.Codigo, StringComparer.Ordinal))
                {
                    // A supplier without tax data is reported under the generic foreign RFC.
                    var tercero = p.Tercero ?? new DatosTerceroDiot("XEXX010101000",
                        TipoTerceroDiot.Extranjero, null, null, null, null, null,
                        "01", new Dictionary<string, string>(StringComparer.Ordinal));
                    var d = new RenglonDiot
                    {
                        Tercero = tercero,
                        TipoOperacion = "07",
                        Nombre = !string.IsNullOrWhiteSpace(p.Tercero?.NombreExtranjero)
                            ? p.Tercero.NombreExtranjero!
                            : p.Tercero is not null || contaAbierta
                                ? TextosDiot.ProveedorRepartoSinNombre(p.Codigo)
                                : TextosDiot.ProveedorRepartoSinDatos(p.Codigo),
                        EsImportacion = true,
                        CodigoContable = p.Codigo
                    };
                    // Lleva los mismos CFDI que el renglón de importación.
                    d.CfdiIds.AddRange(impReparto.CfdiIds);
                    // Every amount is scaled by the supplier's share and rounded to cents on its
                    // own. For example, with a saldo of 300 and p.Iva of 100 the share is 1/3, so
                    // a Valor of 1000.00 becomes 333.33.
                    var frac = Proporcion(rubroOrigen, p.Iva / saldo);
                    d.Rubros[RubroDiot.ImportacionBienes16] = frac;
                    // IVA is rounded with the same share but apart from the rubro, so ivaRepartido
                    // may differ from ivaOrigen by cents.
                    d.Iva16 = Math.Round(ivaOrigen * (p.Iva / saldo), 2, MidpointRounding.AwayFromZero);
                    ivaRepartido += d.Iva16;
                    // The rounded shares are added up so that the difference below is exact to the
                    // cent.
                    Sumar(repartido, frac, 1m);
                    repartoImportacion.Add(d);
                    // sinDatos compares by reference; these rows already get a notice here and are
                    // skipped in the incomplete-foreigner check later.
                    if (p.Tercero is null)
                    {
                        sinDatos.Add(d);
                        if (contaAbierta)
                            avisos.Add(new AvisoDiot(TipoAvisoDiot.RepartoSinContabilidad,
                                TextosDiot.RepartoSinLecturaContable(p.Codigo, e.Contabilidad!.Estado)));
                        else
                            avisos.Add(new AvisoDiot(TipoAvisoDiot.ProveedorRepartoNoExiste,
                                TextosDiot.ProveedorRepartoNoExiste(p.Codigo)));
                    }
                }

                // Lo que falta para cuadrar sale como diferencia: si se repartió todo
                // el saldo, va al último proveedor y el renglón de importación se
                // quita; si no, ese renglón se queda con el remanente.
                var diferencia = new MontosRubroDiot();
                // The difference is the origin minus the rounded shares, field by field. Three
                // shares of 1/3 on 1000.00 give 333.33 each, 999.99 in total, and 0.01 left over.
                Sumar(diferencia, rubroOrigen, 1m);
                Sumar(diferencia, repartido, -1m);
                decimal ivaDif = ivaOrigen - ivaRepartido;
                // When the whole balance is split, the last supplier takes the rounding leftover
                // so the split rows add up to the origin, and the import row disappears.
                if (suma == saldo)
                {
                    Sumar(repartoImportacion[^1].Rubros[RubroDiot.ImportacionBienes16], diferencia, 1m);
                    repartoImportacion[^1].Iva16 += ivaDif;
                    impReparto = null;
                }
                else
                {
                    // Otherwise the import row keeps the unsplit amount plus rounding, and the
                    // notice reports saldo - suma.
                    impReparto.Rubros[RubroDiot.ImportacionBienes16] = diferencia;
                    impReparto.Iva16 = ivaDif;
                    avisos.Add(new AvisoDiot(TipoAvisoDiot.RemanenteImportacion,
                        TextosDiot.RemanenteImportacion(saldo - suma)));
                }
            }
        }

        // The final order is set by the sort below, not by this concatenation.
        var renglones = (impReparto != null ? new[] { impReparto } : Array.Empty<RenglonDiot>())
            .Concat(repartoImportacion).ToList();

        // ── 5. Lo que no se reporta en una columna válida ──
        foreach (var (k, s) in sinMapeo)
            fuera.Add(new FueraDiot(k.Rfc, s.Nombre, k.Tipo,
                "IVA a una tasa distinta de 16, 8 y 0 % (sin columna en la DIOT)",
                s.Val, s.Aco, s.NoA, s.NoC));

        // Orden por RFC y tipo de operación.
        var llevan = new List<RenglonDiot>();
        // Each bucket and import row lands in exactly one place: excluded with a reason, silently
        // dropped when all its amounts are exactly zero, excluded as under a peso, or kept for the
        // file.
        foreach (var d in porEnvio.Values.Concat(renglones)
                     .OrderBy(d => d.Rfc, StringComparer.Ordinal)
                     .ThenBy(d => d.TipoOperacion, StringComparer.Ordinal))
        {
            // MotivoFuera is checked first, so a row with negative amounts is excluded with that
            // reason even when it is small.
            var motivo = MotivoFuera(d);
            if (motivo != null)
                fuera.Add(new FueraDiot(d.Rfc, d.Nombre, d.TipoOperacion, motivo,
                    d.Rubros.Values.Sum(m => m.Valor - m.Devoluciones),
                    d.Acreditable, d.NoAcreditable, d.NoCumpleRequisitos));
            else if (!TieneSoloCerosExactos(d))
            {
                // Los renglones cuyos importes en pesos enteros quedan en cero no
                // van al archivo.
                if (EstaMenorAUnPeso(d))
                    fuera.Add(new FueraDiot(d.Rfc, d.Nombre, d.TipoOperacion,
                        "los importes del mes son menores a un peso",
                        d.Rubros.Values.Sum(m => m.Valor - m.Devoluciones),
                        d.Acreditable, d.NoAcreditable, d.NoCumpleRequisitos));
                else llevan.Add(d);
            }
        }

        // NoCumpleRequisitos adds the amount from every row, including rows later kept out of
        // the file, plus the unmapped amounts.
        var cuadre = new CuadreDiot(
            AcreditableDiot: llevan.Sum(d => d.Acreditable),
            AcreditableFuera: fuera.Sum(f => f.Acreditable),
            AcreditableDeterminacion: det.AcreditableDirecto + det.AcreditableProporcional + det.DiferidoQueSale,
            NoAcreditableDiot: llevan.Sum(d => d.NoAcreditable),
            NoAcreditableFuera: fuera.Sum(f => f.NoAcreditable),
            NoAcreditableDeterminacion: det.NoAcreditable,
            NoCumpleRequisitos: porEnvio.Values.Concat(renglones).Sum(d => d.NoCumpleRequisitos)
                + sinMapeo.Values.Sum(o => o.NoC),
            DiferidoQueLlega: det.DiferidoQueLlega);

        // ── 6. Avisos para el que prepara ──
        foreach (var d in llevan.Where(d => !d.EsImportacion).GroupBy(d => d.Rfc).Select(g => g.First()))
        {
            // Runs once per RFC on its first kept non-import row, but the 8% check looks at every
            // kept row of that RFC.
            if (llevan.Any(x => x.Rfc == d.Rfc && x.TieneTasa8) && d.Tercero.Region == null)
            {
                avisos.Add(new AvisoDiot(TipoAvisoDiot.SinRegion8,
                    TextosDiot.SinRegion8(d.Rfc), d.Rfc));
            }
            if (d.Tercero.Tipo == TipoTerceroDiot.Extranjero && ExtranjeroIncompleto(d.Tercero))
                avisos.Add(new AvisoDiot(TipoAvisoDiot.ExtranjeroIncompleto,
                    TextosDiot.ExtranjeroIncompleto(d.Rfc), d.Rfc));
            // The RFC format is checked only for non-foreign third parties; foreign ones get the
            // completeness check instead.
            if (d.Tercero.Tipo != TipoTerceroDiot.Extranjero && !CatalogoDiot.RfcConFormatoValido(d.Rfc))
                avisos.Add(new AvisoDiot(TipoAvisoDiot.RfcInvalido,
                    TextosDiot.RfcInvalido(d.Rfc), d.Rfc));
        }
        // Picks the kept import row without an accounting code, as built in step 4, so the step-4
        // provider gets its own text.
        var camino = llevan.FirstOrDefault(d => d.EsImportacion && d.CodigoContable == null);
        if (camino != null && ExtranjeroIncompleto(camino.Tercero))
            avisos.Add(new AvisoDiot(TipoAvisoDiot.ExtranjeroIncompleto,
                TextosDiot.ProveedorImportacionIncompleto, camino.Rfc));
        // Split suppliers without data are skipped here because step 4b already gave them a
        // notice.
        foreach (var d in llevan.Where(d => d.EsImportacion && d.CodigoContable != null
                                            && !sinDatos.Contains(d)
                                            && ExtranjeroIncompleto(d.Tercero)))
            avisos.Add(new AvisoDiot(TipoAvisoDiot.ExtranjeroIncompleto,
                TextosDiot.ProveedorRepartoIncompleto(d.CodigoContable!), d.Rfc));

        // When no accounting data was supplied at all, no notice about codes is produced.
        if (conta is not null)
        {
            // Codes are attached only to kept non-import rows with a non-generic RFC that appears
            // in CodigoPorRfc.
            if (conta.Estado == EstadoContableDiot.Leida)
            {
                // Los RFC genéricos (XEXX010101000/XAXX010101000) no llevan código contable.
                foreach (var d in llevan.Where(d => !d.EsImportacion && PideCodigo(d.Rfc)))
                    if (conta.CodigoPorRfc.TryGetValue(d.Rfc, out var cod))
                        d.CodigoContable = cod;
                // The missing codes list covers kept and excluded RFCs, without duplicates and
                // sorted ordinally, so the notice text is stable.
                var faltan = llevan.Where(d => !d.EsImportacion).Select(d => d.Rfc)
                                   .Concat(fuera.Select(f => f.Rfc))
                                   .Where(PideCodigo)
                                   .Where(r => !conta.CodigoPorRfc.ContainsKey(r))
                                   .Distinct()
                                   .OrderBy(r => r, StringComparer.Ordinal).ToList();
                if (faltan.Count > 0)
                    avisos.Add(new AvisoDiot(TipoAvisoDiot.SinCodigoContable,
                        TextosDiot.SinCodigoContable(faltan)));
            }
            else
            {
                // A missing database gets a fixed text; any other unread state reports the
                // accounting error.
                avisos.Add(new AvisoDiot(TipoAvisoDiot.SinBaseContable,
                    conta.Estado == EstadoContableDiot.SinBase
                        ? "La empresa no tiene una base de CONTPAQi Contabilidad ligada: la DIOT sale sin códigos de proveedor."
                        : TextosDiot.ErrorContabilidad(conta.Error)));
            }
        }

        // CuadreDiot decides Cuadra from the totals passed in above.
        if (!cuadre.Cuadra)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.NoCuadra,
                "La DIOT no cuadra con la determinación del mes. No bajes el archivo y avisa a soporte de Control Agent."));
        if (sinRevisar.Count > 0)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.SinRevisar, TextosDiot.SinRevisar(sinRevisar.Count)));
        if (excluidos.Count > 0)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.Excluidos, TextosDiot.Excluidos(excluidos.Count)));
        if (notasExcluidas.Count > 0)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.NotasExcluidas, TextosDiot.NotasExcluidas(notasExcluidas.Count)));
        // One notice per excluded row or other-rate bucket, in the order they were collected.
        foreach (var f in fuera)
            avisos.Add(new AvisoDiot(TipoAvisoDiot.FueraDelArchivo, TextosDiot.Fuera(f), f.Rfc));

        // Residuo del redondeo a pesos del IVA acreditable de los renglones del archivo.
        var ivaEnPesos = llevan.Sum(d => d.Rubros.Values.Sum(m =>
            Pesos(m.AcreditableGravadas) + Pesos(m.AcreditableProporcion)));
        // The difference between the creditable columns rounded to whole pesos and the unrounded
        // AcreditableDiot of the kept rows.
        var residuoIva = ivaEnPesos - cuadre.AcreditableDiot;

        return new ResultadoDiot(det.Anio, det.Mes, e.Cerrado, llevan, fuera, cuadre, avisos, sinRevisar, residuoIva);
    }

    /// <summary>
    /// Generic RFCs never get an accounting code, and they are left out of the missing-codes list.
    /// </summary>
    static bool PideCodigo(string rfc) => rfc != "XEXX010101000" && rfc != "XAXX010101000";

    /// <summary>Los montos de un rubro multiplicados por una fracción, redondeados a centavos.</summary>
    static MontosRubroDiot Proporcion(MontosRubroDiot t, decimal f)
    {
        // Each field is multiplied and rounded half away from zero to cents, so 0.005 becomes
        // 0.01.
        decimal R(decimal v) => Math.Round(v * f, 2, MidpointRounding.AwayFromZero);
        return new MontosRubroDiot
        {
            Valor = R(t.Valor),
            Devoluciones = R(t.Devoluciones),
            AcreditableGravadas = R(t.AcreditableGravadas),
            AcreditableProporcion = R(t.AcreditableProporcion),
            NoAcreditableProporcion = R(t.NoAcreditableProporcion),
            NoAcreditableRequisitos = R(t.NoAcreditableRequisitos),
            NoAcreditableExentas = R(t.NoAcreditableExentas),
        };
    }

    /// <summary>
    /// Changes a in place; a signo of 1 adds b and -1 subtracts it, which is how the split
    /// difference is built.
    /// </summary>
    static void Sumar(MontosRubroDiot a, MontosRubroDiot b, decimal signo)
    {
        a.Valor += b.Valor * signo;
        a.Devoluciones += b.Devoluciones * signo;
        a.AcreditableGravadas += b.AcreditableGravadas * signo;
        a.AcreditableProporcion += b.AcreditableProporcion * signo;
        a.NoAcreditableProporcion += b.NoAcreditableProporcion * signo;
        a.NoAcreditableRequisitos += b.NoAcreditableRequisitos * signo;
        a.NoAcreditableExentas += b.NoAcreditableExentas * signo;
    }

    /// <summary>
    /// A null counterpart becomes an empty RFC, and trimming and upper-casing put spelling variants
    /// in one bucket.
    /// </summary>
    static string Rfc(RenglonIva r) => (r.Contraparte ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// CFDIs without a mapped regime group under the empty string.
    /// </summary>
    static string Regimen(EntradaDiot e, int cfdiId)
        => e.RegimenPorCfdi.GetValueOrDefault(cfdiId) ?? "";

    /// <summary>
    /// The fallback deduces the type from the RFC and has no region, so its 8% base goes to the
    /// Norte rubro.
    /// </summary>
    static DatosTerceroDiot Tercero(EntradaDiot e, string rfc)
        => e.Terceros.TryGetValue(rfc, out var t)
            ? t
            : new DatosTerceroDiot(rfc, DeductorTerceroDiot.TipoTercero(rfc), null,
                null, null, null, null, "01", new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>
    /// Country "ZZZ" also requires a jurisdiction; any blank required field makes the foreigner
    /// incomplete.
    /// </summary>
    static bool ExtranjeroIncompleto(DatosTerceroDiot t)
        => string.IsNullOrWhiteSpace(t.NumIdFiscal) || string.IsNullOrWhiteSpace(t.NombreExtranjero)
           || string.IsNullOrWhiteSpace(t.Pais)
           || (t.Pais == "ZZZ" && string.IsNullOrWhiteSpace(t.Jurisdiccion));

    static Func<DestinoIva, DestinoIva> MetodoEfectivo(MetodoIva metodo)
        => d => (metodo == MetodoIva.TodoAcreditable
                 && d is DestinoIva.Exento or DestinoIva.UsoComun)
            ? DestinoIva.Gravado
            : d;

    // Acumula un renglón: bases con el signo del comprobante y todo el IVA según la fracción.
    // Devuelve lo que cae en otras tasas (sin columna en la DIOT), si hay.
    static (decimal Valor, decimal Acreditable, decimal NoAcreditable, decimal NoCumple)? Acumular(
        RenglonDiot d, RenglonCalculado x, Func<DestinoIva, DestinoIva> destinoEfectivo)
    {
        var r = x.Renglon;
        // The factor carries both the sign and the share; a credit note with Fraccion 0.5 gives
        // -0.5.
        var s = r.Signo * r.Fraccion;
        // Only an explicit Sur region selects the Sur rubro; a null region falls to Norte.
        var rubro8 = d.Tercero.Region.GetValueOrDefault() == RegionTasa8.Sur ? RubroDiot.Sur : RubroDiot.Norte;
        if (r.Base8 != 0 || r.Iva8 != 0) d.TieneTasa8 = true;

        // A positive base adds to Valor, and a negative one adds its absolute value to
        // Devoluciones.
        Base(d.Rubros[RubroDiot.Tasa16], r.Base16 * s);
        Base(d.Rubros[rubro8], r.Base8 * s);

        d.Tasa0 += r.Base0 * s;
        d.Iva16 += r.Iva16 * s;
        d.Iva8 += r.Iva8 * s;
        d.Exentos += r.BaseExenta * s;
        d.NoObjeto += r.BaseNoObjeto * s;
        d.IvaRetenido += r.IvaRetenido * s;

        // Parte un monto de IVA en lo que toca al 16, al 8 y a otras tasas,
        // en la proporción del IVA trasladado en el comprobante.
        static (decimal G, decimal S, decimal O) Partir(decimal v, in RenglonIva r)
        {
            // The parts follow the shares of the total moved IVA. With v=100, Iva8=20, IvaOtras=10
            // and IvaTrasladado=100, the result is G=70, S=20 and O=10.
            var ss = v * r.Iva8 / r.IvaTrasladado;
            var o = v * r.IvaOtras / r.IvaTrasladado;
            return (v - ss - o, ss, o);
        }

        var ivaTotal = r.IvaTrasladado;
        // With no moved IVA there is nothing to split; only an other-rate base is returned, with
        // no IVA.
        if (ivaTotal == 0m) return r.BaseOtras != 0 ? (r.BaseOtras * s, 0m, 0m, 0m) : null;
        if (!x.Cuenta)
        {
            // No cuenta: todo el IVA queda como no acreditable por requisitos.
            var nc = Partir(ivaTotal * s, r);
            d.Rubros[RubroDiot.Tasa16].NoAcreditableRequisitos += nc.G;
            d.Rubros[rubro8].NoAcreditableRequisitos += nc.S;
            // For non-counting rows the other-rate share is reported as not meeting requirements.
            return nc.O == 0 ? null : (r.BaseOtras * s, 0m, 0m, nc.O);
        }
        // Deferred IVA is split together with the creditable part, matching the import path.
        var ac = Partir(x.Acreditable + x.Diferido, r);
        var noAcreditable = Partir(x.NoAcreditable, r);
        var destino = destinoEfectivo(r.Destino);
        Repartir(d.Rubros[RubroDiot.Tasa16], destino, ac.G, noAcreditable.G);
        Repartir(d.Rubros[rubro8], destino, ac.S, noAcreditable.S);
        // The other-rate creditable and non-creditable shares go to the excluded list, never into
        // a column.
        return ac.O == 0 && noAcreditable.O == 0 ? null : (r.BaseOtras * s, ac.O, noAcreditable.O, 0m);
    }

    static void Base(MontosRubroDiot rubro, decimal v)
    {
        if (v >= 0) rubro.Valor += v; else rubro.Devoluciones -= v;
    }

    static void Repartir(MontosRubroDiot rubro, DestinoIva destino, decimal acr, decimal noAcr)
    {
        // Exempt moves non-creditable IVA to the exempt column and common use moves both to the
        // proportion columns; any other destination credits gravadas and non-creditable
        // proportion.
        switch (destino)
        {
            case DestinoIva.Exento:
                rubro.NoAcreditableExentas += noAcr;
                rubro.AcreditableGravadas += acr;
                break;
            case DestinoIva.UsoComun:
                rubro.AcreditableProporcion += acr;
                rubro.NoAcreditableProporcion += noAcr;
                break;
            default:
                rubro.AcreditableGravadas += acr;
                rubro.NoAcreditableProporcion += noAcr;
                break;
        }
    }

    static string? MotivoFuera(RenglonDiot d)
    {
        foreach (var m in d.Rubros.Values)
        {
            // The comparison is in whole pesos. Devoluciones 100.60 against Valor 100.40 become
            // 101 against 100, so the row is excluded.
            if (Pesos(m.Devoluciones) > Pesos(m.Valor)) return "las devoluciones superan lo pagado en el mes";
            if (Pesos(m.AcreditableGravadas) < 0 || Pesos(m.AcreditableProporcion) < 0
                || Pesos(m.NoAcreditableProporcion) < 0 || Pesos(m.NoAcreditableRequisitos) < 0
                || Pesos(m.NoAcreditableExentas) < 0)
                return "queda un importe negativo en el mes";
        }
        if (Pesos(d.IvaRetenido) < 0 || Pesos(d.Exentos) < 0 || Pesos(d.Tasa0) < 0 || Pesos(d.NoObjeto) < 0)
            return "queda un importe negativo en el mes";
        return null;
    }

    /// <summary>
    /// Exact check before rounding; rows that pass are dropped without any notice.
    /// </summary>
    static bool TieneSoloCerosExactos(RenglonDiot d)
        => d.Rubros.Values.All(m => m.Valor == 0m && m.Devoluciones == 0m && m.AcreditableGravadas == 0m
               && m.AcreditableProporcion == 0m && m.NoAcreditableProporcion == 0m
               && m.NoAcreditableRequisitos == 0m && m.NoAcreditableExentas == 0m)
           && d.IvaRetenido == 0m && d.Exentos == 0m && d.Tasa0 == 0m && d.NoObjeto == 0m;

    // true si tiene movimientos, pero en pesos enteros quedan en cero
    static bool EstaMenorAUnPeso(RenglonDiot d)
        => d.Rubros.Values.All(m =>
               Pesos(m.Valor) == 0m && Pesos(m.Devoluciones) == 0m
               && Pesos(m.AcreditableGravadas) == 0m && Pesos(m.AcreditableProporcion) == 0m
               && Pesos(m.NoAcreditableProporcion) == 0m
               && Pesos(m.NoAcreditableRequisitos) == 0m && Pesos(m.NoAcreditableExentas) == 0m)
           && Pesos(d.IvaRetenido) == 0m && Pesos(d.Exentos) == 0m
           && Pesos(d.Tasa0) == 0m && Pesos(d.NoObjeto) == 0m
           && !TieneSoloCerosExactos(d);
}
