using System.Globalization;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Infonavit;

/// <summary>
/// Lo que un recibo debía descontar por un crédito, tramo por tramo con el aviso vigente. Una
/// retención o suspensión rige desde su fecha; una modificación, desde el primer día del bimestre
/// siguiente. Porcentaje (01) = SBC × porcentaje × días; cuota fija (02) = cuota × 2 ÷ días del
/// bimestre × días; veces UMI (03) = veces × UMI × 2 ÷ días del bimestre × días. Los días se
/// prorratean por los días pagados del recibo, salvo en 02 y 03 desde el 1 de noviembre de 2025,
/// que usan los días naturales. Cada tramo se redondea al centavo.
/// </summary>
public static class CalculadoraAmortizacion
{
    /// <summary>Desde este día la cuota fija y las veces UMI se cobran por días naturales.</summary>
    public static readonly DateOnly DiasNaturalesDesde = new(2025, 11, 1);

    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    public static ResultadoCredito Calcular(IReadOnlyList<AvisoCalculo> avisos, ReciboCalculo recibo, ValoresVigentes valores)
    {
        var finExclusivo = recibo.Fin.AddDays(1);
        var naturales = recibo.Fin.DayNumber - recibo.Inicio.DayNumber + 1;

        var vigencias = avisos
            .Select(a => (Aviso: a, Desde: a.Clasificacion == ClasificacionAviso.Modificacion
                ? Bimestres.InicioSiguiente(a.FechaAviso) : a.FechaAviso))
            .OrderBy(v => v.Desde).ThenBy(v => v.Aviso.FechaAviso).ThenBy(v => v.Aviso.Folio, StringComparer.Ordinal)
            .ToList();

        // Cortes: inicio y fin del recibo, el arranque de cada aviso, el cambio de bimestre y el
        // cambio a días naturales.
        var cortes = new SortedSet<DateOnly> { recibo.Inicio, finExclusivo };
        foreach (var v in vigencias)
            if (v.Desde > recibo.Inicio && v.Desde < finExclusivo) cortes.Add(v.Desde);
        for (var b = Bimestres.InicioSiguiente(recibo.Inicio); b < finExclusivo; b = Bimestres.InicioSiguiente(b))
            cortes.Add(b);
        if (DiasNaturalesDesde > recibo.Inicio && DiasNaturalesDesde < finExclusivo) cortes.Add(DiasNaturalesDesde);

        var puntos = cortes.ToList();
        var tramos = new List<TramoCalculo>();
        int cubiertos = 0, suspendidos = 0;
        for (var i = 0; i + 1 < puntos.Count; i++)
        {
            var inicio = puntos[i];
            var fin = puntos[i + 1];
            var dias = (decimal)(fin.DayNumber - inicio.DayNumber);

            var vigente = vigencias.Where(v => v.Desde <= inicio).Select(v => v.Aviso).LastOrDefault();
            if (vigente is null)
            {
                // Antes del primer aviso no hay descuento, salvo que ese primer aviso no sea de
                // retención: entonces falta el aviso que lo precedió.
                if (vigencias.Count > 0 && vigencias[0].Aviso.Clasificacion != ClasificacionAviso.Retencion)
                    return NoCalculable(MotivoNoCalculable.SinAvisoPrevio);
                tramos.Add(new TramoCalculo(inicio, fin, "", "", null, dias, "Sin aviso vigente", 0m));
                continue;
            }

            cubiertos++;
            if (vigente.Clasificacion == ClasificacionAviso.Suspension)
            {
                suspendidos++;
                tramos.Add(new TramoCalculo(inicio, fin, vigente.Folio, "", null, dias, "Descuento suspendido", 0m));
                continue;
            }

            var tipo = vigente.TipoDescuento?.Trim();
            if (vigente.Valor is not { } valor || tipo is not ("01" or "02" or "03"))
                return NoCalculable(MotivoNoCalculable.AvisoIncompleto);

            var proporcionales = recibo.DiasPagados * dias / naturales;
            var diasCobro = tipo == "01" || inicio < DiasNaturalesDesde ? proporcionales : dias;
            var diasBimestre = Bimestres.Dias(inicio.Year, Bimestres.De(inicio));
            decimal importe;
            string formula;
            switch (tipo)
            {
                case "01":
                    if (vigente.FechaOtorgamiento is null)
                        return NoCalculable(MotivoNoCalculable.RequiereOtorgamiento);
                    if (recibo.Sbc is not { } sbc)
                        return NoCalculable(MotivoNoCalculable.SinSbc);
                    importe = sbc * valor / 100m * diasCobro;
                    formula = $"SBC {Pesos(sbc)} × {Numero(valor)}% × {Numero(diasCobro)} días";
                    break;
                case "02":
                    importe = valor * 2m / diasBimestre * diasCobro;
                    formula = $"{Pesos(valor)} × 2 ÷ {diasBimestre} días del bimestre × {Numero(diasCobro)} días";
                    break;
                default:
                    if (valores.En(ConceptoValorInfonavit.Umi, inicio) is not { } umi)
                        return NoCalculable(MotivoNoCalculable.SinValorUmi);
                    importe = valor * umi * 2m / diasBimestre * diasCobro;
                    formula = $"{Numero(valor)} veces × UMI {Pesos(umi)} × 2 ÷ {diasBimestre} días del bimestre × {Numero(diasCobro)} días";
                    break;
            }

            importe = Math.Round(importe, 2, MidpointRounding.AwayFromZero);
            tramos.Add(new TramoCalculo(inicio, fin, vigente.Folio, tipo, valor, diasCobro, $"{formula} = {Pesos(importe)}", importe));
        }

        return new ResultadoCredito(tramos.Sum(t => t.Importe), tramos, null, cubiertos > 0 && suspendidos == cubiertos);
    }

    private static ResultadoCredito NoCalculable(MotivoNoCalculable motivo) => new(0m, [], motivo, false);

    private static string Pesos(decimal v) => "$" + v.ToString("N2", EsMx);

    private static string Numero(decimal v) => v.ToString("0.####", EsMx);
}
