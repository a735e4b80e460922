namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Prueba que un estado de cuenta ya extraído tenga sentido antes de contabilizarlo: que cada
/// movimiento caiga dentro del periodo, que el importe sea positivo y que abonos menos cargos
/// lleven del saldo inicial al saldo final.
/// </summary>
public static class ValidadorEstadoCuenta
{
    /// <summary>
    /// El número máximo de movimientos que se aceptan en un mismo estado de cuenta.
    /// </summary>
    public const int MaximoMovimientos = 2000;

    /// <summary>
    /// Compara los movimientos contra los saldos del estado de cuenta y lista todo lo que no
    /// cuadra; nada se corrige en silencio.
    /// </summary>
    /// <param name="estado">El estado de cuenta ya extraído, con sus saldos y sus movimientos.</param>
    /// <returns>
    /// El resultado de la validación, con la suma de abonos y cargos, la diferencia y los
    /// hallazgos concretos; <see cref="ResultadoValidacionEstadoCuenta.Valido"/> es falso si el
    /// estado no cuadra.
    /// </returns>
    public static ResultadoValidacionEstadoCuenta Validar(EstadoCuentaExtraido estado)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(estado.Movimientos);

        IReadOnlyList<MovimientoEstadoCuenta> movimientos = estado.Movimientos;
        List<string> errores = new();
        decimal abonos = 0m;
        decimal cargos = 0m;
        // Totals are summed before any check, so they are reported even when the count, month or
        // amounts fail. Any sense other than Abono counts as a cargo.
        foreach (MovimientoEstadoCuenta movimiento in movimientos)
        {
            if (movimiento.Sentido == SentidoMovimientoBanco.Abono)
            {
                abonos += movimiento.Importe;
                continue;
            }

            cargos += movimiento.Importe;
        }

        if (movimientos.Count > MaximoMovimientos)
        {
            errores.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"La extracción trae {movimientos.Count:N0} movimientos; el máximo es {MaximoMovimientos:N0}. " +
                $"Pide el estado de cuenta por partes."));
        }

        int mes = estado.Mes;
        // With an invalid month, the date check is skipped entirely so that every movement is not
        // reported as outside the period.
        if (mes < 1 || mes > 12)
        {
            errores.Add("El mes debe estar entre 1 y 12.");
        }
        else
        {
            for (int indice = 0; indice < movimientos.Count; indice++)
            {
                MovimientoEstadoCuenta movimiento = movimientos[indice];
                if (movimiento.Fecha.Year != estado.Anio || movimiento.Fecha.Month != estado.Mes)
                {
                    errores.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"El movimiento {indice + 1} ({movimiento.Fecha:yyyy-MM-dd}, \"{movimiento.Descripcion}\") " +
                        $"cae fuera del periodo {estado.Mes:00}/{estado.Anio}."));
                    // Only the first movement outside the period is reported.
                    break;
                }
            }
        }

        for (int indice = 0; indice < movimientos.Count; indice++)
        {
            MovimientoEstadoCuenta movimiento = movimientos[indice];
            // The amount is compared after rounding, so 0.004 becomes 0.00 and is rejected.
            if (Redondeo(movimiento.Importe) <= 0m)
            {
                errores.Add(FormattableString.Invariant(
                    $"El movimiento {indice + 1} tiene importe {Pesos(movimiento.Importe)}; el importe debe ser mayor que cero."));
                // Only the first non-positive amount is reported.
                break;
            }
        }

        // Both sides are rounded to cents before comparing. For example, 1000 + 500 − 200 gives
        // 1300; a final balance of 1250 leaves a difference of −50, reported as "faltan cargos por
        // $50.00".
        decimal saldoEsperado = Redondeo(estado.SaldoInicial + abonos - cargos);
        decimal saldoFinalRedondeado = Redondeo(estado.SaldoFinal);
        decimal diferencia = saldoFinalRedondeado - saldoEsperado;
        if (diferencia != 0m)
        {
            string quesFalta = diferencia < 0m
                ? "faltan cargos por " + Pesos(-diferencia)
                : "faltan abonos por " + Pesos(diferencia);
            errores.Add(
                $"El saldo no cuadra: el saldo inicial más abonos menos cargos da {Pesos(saldoEsperado)} y el saldo final es {Pesos(saldoFinalRedondeado)}. " +
                $"Para cuadrar {quesFalta}; revisa si falta un movimiento.");
        }

        int? primerRenglonQueNoCuadra = null;
        // The running balance starts unrounded and advances on every row, including rows without a
        // Saldo, which are only skipped for comparison. Only the first mismatch is recorded; later
        // rows add no message.
        decimal saldoCorrido = estado.SaldoInicial;
        for (int indice = 0; indice < movimientos.Count; indice++)
        {
            MovimientoEstadoCuenta movimiento = movimientos[indice];
            saldoCorrido += movimiento.Sentido == SentidoMovimientoBanco.Abono ? movimiento.Importe : -movimiento.Importe;
            if (movimiento.Saldo is not { } saldoRenglon)
            {
                continue;
            }

            if (primerRenglonQueNoCuadra == null && Redondeo(saldoRenglon) != Redondeo(saldoCorrido))
            {
                primerRenglonQueNoCuadra = indice + 1;
                errores.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"El saldo del movimiento {indice + 1} debería ser {Pesos(saldoCorrido)}, pero el estado trae " +
                    $"{Pesos(saldoRenglon)}. Revisa ese renglón."));
            }
        }

        return new ResultadoValidacionEstadoCuenta(
            errores.Count == 0, errores, Redondeo(abonos), Redondeo(cargos), diferencia, primerRenglonQueNoCuadra);
    }

    /// <summary>
    /// Redondea un importe a centavos con medio hacia afuera.
    /// </summary>
    /// <param name="valor">El importe en pesos.</param>
    /// <returns>El importe redondeado a centavos.</returns>
    private static decimal Redondeo(decimal valor)
    {
        // A half cent rounds away from zero: 0.005 gives 0.01 and −0.005 gives −0.01.
        return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Redacta un importe como pesos con signo, para los mensajes del cuadre.
    /// </summary>
    /// <param name="valor">El importe en pesos; se muestra en valor absoluto y con signo aparte.</param>
    /// <returns>Los pesos con el formato de moneda y el signo delante si es negativo.</returns>
    private static string Pesos(decimal valor)
    {
        decimal redondeado = Redondeo(valor);
        // Invariant culture fixes the comma as the thousands separator and the dot as the decimal
        // point. The sign goes before the symbol: −1234.5 gives "-$1,234.50".
        string formato = FormattableString.Invariant($"${Math.Abs(redondeado):N2}");
        return redondeado < 0m ? "-" + formato : formato;
    }
}
