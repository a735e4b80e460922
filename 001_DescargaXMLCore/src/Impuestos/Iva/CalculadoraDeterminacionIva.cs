using System;
using System.Collections.Generic;
using System.Linq;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Cálculo MENSUAL del IVA a cargo o a favor. Función pura sobre datos ya
/// preparados: no conoce la BD ni las reglas de visibilidad de la UI.
/// </summary>
public static class CalculadoraDeterminacionIva
{
    public static ResultadoDeterminacion Calcular(EntradaDeterminacion e)
    {
        // Copies the caller's warnings into a new list, and the warnings below are appended after
        // them.
        var avisos = new List<AvisoIva>(e.AvisosPrevios);

        // Gives one warning per distinct UUID, even when an invoice has several rows without an
        // exchange rate. Only rows marked Incluir are reported.
        foreach (var uuid in e.Renglones
                     .Where(r => r.Incluir && r.SinTipoCambio)
                     .Select(r => r.Uuid)
                     .Distinct())
            avisos.Add(new AvisoIva(TipoAvisoIva.SinTipoCambio,
                uuid + ": moneda extranjera sin tipo de cambio; no se sumó.", uuid));

        // Saldo negativo: solo avisa y se toma como 0.
        var saldoFavor = e.SaldoAFavorDisponible;
        if (saldoFavor < 0)
        {
            avisos.Add(new AvisoIva(TipoAvisoIva.SaldoAFavorNegativo,
                "El saldo a favor que llega del mes anterior es negativo; se tomó como 0.", null));
            saldoFavor = 0;
        }

        // Emitidas incluidas (sin tipo de cambio faltante ni equivalencia inválida).
        var recibidas = e.Renglones
            .Where(r => r.Lado == LadoIva.Emitido && Incluido(r))
            .ToList();

        // Cifras separadas: traslado por tasa y retención al contribuyente.
        var traslado16 = recibidas.Sum(r => r.Iva16 * FraccionConSigno(r));
        var traslado8 = recibidas.Sum(r => r.Iva8 * FraccionConSigno(r));
        var trasladoOtras = recibidas.Sum(r => r.IvaOtras * FraccionConSigno(r));
        var retenidoContribuyente = recibidas.Sum(r => r.IvaRetenido * FraccionConSigno(r));

        // Proporción: bases gravadas (incluida tasa 0) entre bases gravadas,
        // exentas y sin objeto; los renglones fuera del factor no cuentan.
        var pivote = recibidas.Where(r => !r.FueraDelFactor).ToList();
        // Example: Base16 800 and Base0 200, plus 250 exempt, give 1000 / 1250 = 0.8.
        var baseTotalPivote = pivote.Sum(r => (r.Base16 + r.Base8 + r.BaseOtras + r.Base0) * FraccionConSigno(r));
        var denominadorFactor = baseTotalPivote
                                + pivote.Sum(r => (r.BaseExenta + r.BaseNoObjeto) * FraccionConSigno(r));

        // Factor de acreditamiento.
        decimal factor;
        switch (e.Metodo)
        {
            case MetodoIva.TodoAcreditable:
                factor = 1m;
                break;
            case MetodoIva.FactorAnual:
                if (e.FactorAnual is decimal fa)
                {
                    factor = Math.Round(fa, 6);
                }
                else
                {
                    // Sin factor anual se usa 1 mientras se captura.
                    factor = 1m;
                    avisos.Add(new AvisoIva(TipoAvisoIva.FactorAnualBloqueado,
                        "Falta el factor anual del ejercicio; se usó factor 1 mientras se captura.", null));
                }
                break;
            default: // PorConsumos
                // A zero or negative denominator falls back to factor 1.
                if (denominadorFactor > 0)
                {
                    var crudo = Math.Round(
                        baseTotalPivote / denominadorFactor, 6);
                    // The check uses the rounded ratio. Example: a raw ratio of 1.05 from credit
                    // notes becomes 1 and adds a warning.
                    factor = Math.Clamp(crudo, 0m, 1m);
                    if (factor != crudo)
                        avisos.Add(new AvisoIva(TipoAvisoIva.FactorFueraDeRango,
                            $"La proporción del mes salió de {crudo:0.######} (fuera de 0 a 1, por notas de crédito o ajustes); se usó {factor:0.######}.",
                            null));
                }
                else
                {
                    factor = 1m;
                    avisos.Add(new AvisoIva(TipoAvisoIva.SinActividadesParaFactor,
                        "No hay actividades en el mes para calcular la proporción; se usó factor 1.", null));
                }
                break;
        }

        // Desglose por destino.
        var detalle = new List<RenglonCalculado>();
        decimal acreditableDirecto = 0, acreditableProporcional = 0, noAcreditable = 0,
            diferidoQueSale = 0, retencionesEfectuadas = 0;

        foreach (var r in e.Renglones)
        {
            var incluido = Incluido(r);
            var traslado = incluido ? r.IvaTrasladado * FraccionConSigno(r) : 0m;

            // Emitted rows keep their signed transfer in the detail but add nothing to the
            // creditable totals. Excluded rows carry 0.
            if (r.Lado == LadoIva.Emitido || !incluido)
            {
                // Emitidas y no incluidas: sin destino.
                detalle.Add(new RenglonCalculado(
                    r, traslado, 0, 0, 0, 0, 0, incluido));
                continue;
            }

            var destino = r.Destino;
            if (e.Metodo == MetodoIva.TodoAcreditable
                && destino is DestinoIva.UsoComun)
            {
                avisos.Add(new AvisoIva(TipoAvisoIva.DestinoIncompatible,
                    $"{r.Uuid}: destino {destino} no aplica con el método Todo acreditable; se tomó como gravado.",
                    r.Uuid));
                destino = DestinoIva.Gravado;
            }

            // Fracción acreditable del traslado: 1 por defecto, 0 si es exento,
            // el factor si es de uso común, o el porcentaje indicado.
            var fraccionDeclarable = destino switch
            {
                DestinoIva.Exento => 0m,
                DestinoIva.UsoComun => factor,
                DestinoIva.Porcentaje => (r.Porcentaje ?? 100m) / 100m,
                _ => 1m
            };

            // A null Porcentaje means 100. Example: IVA 16 with Porcentaje 25 gives 4 creditable
            // and 12 not creditable.
            var acreditableRenglon = traslado * fraccionDeclarable;
            var noAcreditableRenglon = traslado - acreditableRenglon;
            noAcreditable += noAcreditableRenglon;

            // Retención a la misma fracción; nunca mayor que el traslado.
            var retencion = r.IvaRetenido * FraccionConSigno(r);
            // The retention is capped at the size of the transfer, takes the transfer's sign and
            // uses the same fraction. Example: transfer 160, retention 200 and fraction 0.5 give
            // 80. A zero transfer gives 0.
            var retencionRenglon = retencion == 0
                ? 0m
                : Math.Min(Math.Abs(retencion), Math.Abs(traslado)) * Math.Sign(traslado)
                  * fraccionDeclarable;
            var acreditableNeto = acreditableRenglon - retencionRenglon;

            // RetencionesEfectuadas adds up the uncapped retention, while DiferidoQueSale adds up
            // the capped and fractioned amount taken off the net.
            retencionesEfectuadas += retencion;
            diferidoQueSale += retencionRenglon;

            if (destino == DestinoIva.UsoComun)
                acreditableProporcional += acreditableNeto;
            else
                acreditableDirecto += acreditableNeto;

            detalle.Add(new RenglonCalculado(
                r, traslado, fraccionDeclarable, acreditableNeto,
                noAcreditableRenglon, retencionRenglon, retencion, true));
        }

        // El diferido de meses anteriores entra al acreditable.
        var trasladado = traslado16 + traslado8 + trasladoOtras;
        var acreditable = acreditableDirecto + acreditableProporcional + e.DiferidoQueLlega;
        // A positive value is payable before the balance is applied, and a negative one is in the
        // business's favour.
        var antesDeSaldo = trasladado - retenidoContribuyente - acreditable;

        // Saldo a favor: nunca más de lo disponible.
        var saldoAplicado = antesDeSaldo > 0
            ? Math.Min(saldoFavor, antesDeSaldo)
            : 0m;
        // Example: 1000 before balance with 300 available gives 300 applied, a result of 700 and 0
        // remaining. -200 with 300 available gives 0 applied, a result of -200 and 500 remaining.
        var resultado = antesDeSaldo - saldoAplicado;
        // Lo no aplicado más un resultado a favor queda como saldo remanente.
        var saldoRemanente = (saldoFavor - saldoAplicado)
                             + (resultado < 0 ? -resultado : 0m);

        return new ResultadoDeterminacion
        {
            Anio = e.Anio,
            Mes = e.Mes,
            Metodo = e.Metodo,
            Factor = factor,
            FactorNumerador = baseTotalPivote,
            FactorDenominador = denominadorFactor,
            Trasladado16 = traslado16,
            Trasladado8 = traslado8,
            TrasladadoOtras = trasladoOtras,
            Trasladado = trasladado,
            RetenidoAlContribuyente = retenidoContribuyente,
            AcreditableDirecto = acreditableDirecto,
            AcreditableProporcional = acreditableProporcional,
            NoAcreditable = noAcreditable,
            DiferidoQueLlega = e.DiferidoQueLlega,
            DiferidoQueSale = diferidoQueSale,
            RetencionesEfectuadas = retencionesEfectuadas,
            AcreditableTotal = acreditable,
            AntesDeSaldo = antesDeSaldo,
            SaldoAFavorDisponible = saldoFavor,
            SaldoAFavorAplicado = saldoAplicado,
            Resultado = resultado,
            SaldoRemanente = saldoRemanente,
            Renglones = detalle,
            Avisos = avisos
        };
    }

    // No incluido, sin tipo de cambio o con equivalencia inválida queda fuera.
    internal static bool Incluido(RenglonIva r) =>
        r.Incluir && !r.SinTipoCambio && !r.EquivalenciaInvalida;

    /// <summary>
    /// This is the row's signed share. Example: Signo -1 and Fraccion 0.5 give -0.5, so those
    /// amounts subtract.
    /// </summary>
    internal static decimal FraccionConSigno(RenglonIva r) => r.Signo * r.Fraccion;
}
