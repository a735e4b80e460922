using System.Globalization;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Ieps;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Arma el desglose de impuestos legible que se guarda en el historial
/// al descargar un CFDI: qué tipos de IEPS traía, el litraje de los
/// combustibles y las retenciones clasificadas por tipo (ISR / IVA)
/// cuya tasa se delata, a falta del atributo TasaOCuota, por la
/// proporción del total del impuesto retenido.
/// </summary>
public static class DesgloseImpuestosHistorial
{
    private const string Isr = "001";
    private const string Iva = "002";
    private const string Ieps = "003";

    private const string RegimenArrendamiento = "606";
    private const string RegimenServiciosProfesionales = "612";
    private const string RegimenResico = "626";

    private const decimal TasaRicoMin = 0.010m;
    private const decimal TasaRicoMax = 0.015m;
    private const decimal TasaFletesMax = 0.045m;
    private const decimal TasaEspecializadosMax = 0.08m;
    private const string MonederoCombustible = "Combustibles (monedero electrónico)";

    private const string SeparadorTipos = " · ";

    /// <summary>
    /// Devuelve el desglose como columnas del historial: los tipos de
    /// IEPS, las retenciones por tipo (ISR / IVA) y, si el IEPS
    /// trasladado se estima, ese monto en MXN.
    /// </summary>
    public static DesgloseImpuestos Calcular(
        CfdiDescargado c,
        IEnumerable<CfdiImpuesto> impuestos)
        => Calcular(c, impuestos, Array.Empty<ConceptoIepsHistorial>());

    /// <summary>
    /// Sobrecarga con los conceptos, cuya clave de producto permite
    /// clasificar el IEPS que el comprobante no desglosa por partida.
    /// </summary>
    public static DesgloseImpuestos Calcular(
        CfdiDescargado c,
        IEnumerable<CfdiImpuesto> impuestos,
        IEnumerable<CfdiConcepto> conceptos)
        => Calcular(c, impuestos, (conceptos ?? Array.Empty<CfdiConcepto>())
            .Select(ConceptoIepsHistorial.Desde).ToList());

    public static DesgloseImpuestos Calcular(
        CfdiDescargado c,
        IEnumerable<CfdiImpuesto> impuestos,
        IEnumerable<ConceptoIepsHistorial> conceptos)
    {
        // En los pagos las columnas salen de los impuestos del complemento; en los
        // demás, de los del comprobante.
        var origen = c.TipoComprobante == "P" ? OrigenImpuesto.Pago : OrigenImpuesto.Comprobante;
        var trasladosIeps = impuestos.Where(f =>
            f.Origen == origen
            && f.Tipo == TipoImpuesto.Traslado
            && f.Impuesto == Ieps).ToList();
        var retenciones = impuestos.Where(f =>
            f.Origen == origen
            && f.Tipo == TipoImpuesto.Retencion).ToList();
        var trasladosIvaPago = impuestos.Where(f =>
            f.Origen == OrigenImpuesto.Pago
            && f.Tipo == TipoImpuesto.Traslado
            && f.Impuesto == Iva).ToList();
        var trasladosIepsPago = impuestos.Where(f =>
            f.Origen == OrigenImpuesto.Pago
            && f.Tipo == TipoImpuesto.Traslado
            && f.Impuesto == Ieps).ToList();

        var (tiposIeps, iepsEstimado) =
            ClasificarIeps(c, trasladosIeps, conceptos.ToList());

        // Un pago no trae subtotal propio: la tasa de retención se
        // delata contra el IVA o IEPS trasladado, en la misma moneda
        // de referencia (MXN) de las retenciones.
        decimal? subtotalMxn =
            trasladosIvaPago.Count > 0
                ? trasladosIvaPago.Sum(f => f.ImporteMxn)
                : trasladosIepsPago.Count > 0
                    ? trasladosIepsPago.Sum(f => f.ImporteMxn)
                    : null;

        var convertible = true;
        var columnas = new DesgloseImpuestos(
            MxnConvertiblePago(impuestos.Where(f =>
                f.Origen == origen
                && f.Tipo == TipoImpuesto.Traslado
                && f.Impuesto == Iva), ref convertible),
            ImpuestosHistorial.TrasladosIeps(trasladosIeps),
            MxnConvertiblePago(retenciones.Where(f => f.Impuesto == Isr), ref convertible),
            MxnConvertiblePago(retenciones.Where(f => f.Impuesto == Iva), ref convertible),
            EtiquetaTipoRetencion(
                c, retenciones, [.. trasladosIvaPago, .. trasladosIepsPago],
                subtotalMxn),
            tiposIeps,
            iepsEstimado);

        return columnas;
    }

    /// <summary>
    /// Tipos de IEPS del desglose y, cuando el IEPS trasladado se
    /// estima, su monto en MXN. Los conceptos que trasladan IEPS se
    /// clasifican por su tipo de factor y tasa o cuota; en una
    /// recibida sin IEPS trasladado, los demás se clasifican por su
    /// clave de producto.
    /// </summary>
    private static (string, decimal?) ClasificarIeps(
        CfdiDescargado c,
        IReadOnlyList<CfdiImpuesto> trasladosIeps,
        IReadOnlyList<ConceptoIepsHistorial> conceptos)
    {
        // Other voucher types return an empty list and no estimate.
        if (c.TipoComprobante is not ("I" or "E" or "T" or "P"))
            return (string.Empty, null);

        var nombres = new List<string>();

        // This looks at both the comprobante-level transfers and each concept's own transfers.
        bool hayIepsConImporte =
            trasladosIeps.Any(f => f.Importe > 0m)
            || conceptos.Any(k => k.Impuestos.Any(i =>
                EsTrasladoIeps(i) && i.Importe > 0m));

        void Agregar(string nombre)
        {
            // A zero-rate label adds no information once any IEPS transfer, at either level,
            // carries an amount, so it is dropped.
            if (nombre == "IEPS tasa 0%" && hayIepsConImporte)
                return;
            if (!nombres.Contains(nombre))
                nombres.Add(nombre);
        }

        // Payments are never estimated, and their labels come from the complement's transfers
        // only.
        if (c.TipoComprobante == "P")
        {
            foreach (var f
                in trasladosIeps.Where(f => !EsExento(f.TipoFactor)))
            {
                Agregar(CatalogoIeps.ClasificarPago(
                    f.TipoFactor, f.TasaOCuota));
            }
            return (string.Join(SeparadorTipos, nombres), null);
        }

        var sentido = SentidoCfdi.Sentido(c);
        var combustible = c.EsCombustible;
        // Sólo se estima en las recibidas que no son de combustible ni
        // traen IEPS trasladado no exento.
        bool aprobada = trasladosIeps.Any(f => !EsExento(f.TipoFactor));
        // Estimation applies only to received, non-fuel invoices whose comprobante has no
        // non-exempt IEPS transfer.
        var estimar =
            sentido == "Recibida" && !combustible && !aprobada;
        if (sentido == "Recibida" && combustible)
            Agregar(MonederoCombustible);
        // Litres are gathered only when estimating, so only estimated fuel names carry a litre
        // figure.
        var litros = estimar
            ? LitrosPorTipo(conceptos)
            : new Dictionary<string, decimal>();
        bool algunoSinTraslado = false;

        foreach (var k in conceptos)
        {
            if (TrasladaIeps(k))
            {
                var traslados = k.Impuestos
                    .Where(i => EsTrasladoIeps(i)
                        && !EsExento(i.TipoFactor))
                    .ToList();
                // The concept transfers IEPS but every transfer is exempt. This triggers the
                // fallback below.
                if (traslados.Count == 0)
                    algunoSinTraslado = true;
                foreach (var i in traslados)
                {
                    Agregar(CatalogoIeps.ClasificarDesglosado(
                        i.TipoFactor, i.TasaOCuota, k.ClaveProdServ));
                }
            }
            else if (estimar)
            {
                var cls = CatalogoIeps.ClasificarNoDesglosado(
                    k.ClaveProdServ);
                if (cls is null)
                    continue;
                var nombre = cls.Nombre;
                // Litres are totalled per fuel type, so concepts of the same type produce an
                // identical name and Agregar keeps one.
                if (cls.Tipo.EsCombustible
                    && litros.TryGetValue(cls.Tipo.Clave, out var lts))
                {
                    nombre += SeparadorTipos
                        + lts.ToString("0.##", CultureInfo.GetCultureInfo("es-MX"))
                        + " L";
                }
                Agregar(nombre);
            }
        }

        // Without the V18 reading, the comprobante-level IEPS transfers fill in for concepts that
        // carry only exempt IEPS. They also apply when no concept transfers IEPS but the
        // comprobante has a non-exempt IEPS transfer.
        if (!c.LecturaFiscalV18
            && (algunoSinTraslado
                || (!conceptos.Any(TrasladaIeps)
                    && trasladosIeps.Any(f => !EsExento(f.TipoFactor)))))
        {
            foreach (var f
                in trasladosIeps.Where(f => !EsExento(f.TipoFactor)))
            {
                Agregar(CatalogoIeps.ClasificarPago(
                    f.TipoFactor, f.TasaOCuota));
            }
        }

        var tipos = string.Join(SeparadorTipos, nombres);
        var iepsEstimado = !estimar
            ? (decimal?)null
            : EstimarIeps(c, conceptos);
        return (tipos, iepsEstimado);
    }

    /// <summary>
    /// El IEPS estimado de los conceptos que no lo trasladan: con la
    /// tasa de estimación del tipo que delata su clave de producto, se
    /// extrae del importe neto de descuento como P/(1+t)×t y se
    /// convierte a MXN, redondeado a dos decimales. Null si ningún
    /// concepto tiene tasa de estimación o no hay conversión posible.
    /// </summary>
    private static decimal? EstimarIeps(
        CfdiDescargado c,
        IReadOnlyList<ConceptoIepsHistorial> conceptos)
    {
        var enMxn = 0m;
        bool hubo = false;
        foreach (var k in conceptos.Where(k => !TrasladaIeps(k)))
        {
            var tasa = CatalogoIeps.ClasificarNoDesglosado(
                k.ClaveProdServ)?.Tipo.TasaEstimacion;
            if (tasa is { } t)
            {
                // Extracts the tax already included in the net price. For a net of 108 and a rate
                // of 0.08, this gives 108 × 0.08 / 1.08 = 8. A null discount counts as zero.
                enMxn += (k.Importe - (k.Descuento ?? 0m)) * t / (1m + t);
                hubo = true;
            }
        }
        if (!hubo)
            return null;
        // La conversión a MXN usa la moneda y el tipo de cambio del
        // comprobante.
        var convertido = ConversionMoneda.AMxn(
            enMxn, c.Moneda, c.TipoCambio);
        // If the currency cannot be converted, the whole estimate is discarded rather than
        // reported in the wrong currency.
        if (convertido is not { } total)
            return null;
        // Midpoints round away from zero, so 2.345 becomes 2.35.
        return Math.Round(total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Litraje de los conceptos que no trasladan IEPS por tipo de
    /// combustible, según su clave de producto. Sólo cuentan las
    /// unidades en litros (LTR).
    /// </summary>
    private static Dictionary<string, decimal> LitrosPorTipo(
        IEnumerable<ConceptoIepsHistorial> conceptos)
    {
        var litros = new Dictionary<string, decimal>();
        // A null or differently named unit excludes the concept, and the comparison ignores case
        // and surrounding spaces.
        foreach (var k in conceptos.Where(k =>
            !TrasladaIeps(k)
            && string.Equals(
                k.ClaveUnidad?.Trim(), "LTR", StringComparison.OrdinalIgnoreCase)))
        {
            if (CatalogoIeps.ClasificarNoDesglosado(
                k.ClaveProdServ)?.Tipo is { EsCombustible: true } tipo)
            {
                // The first concept of a type starts from zero.
                litros[tipo.Clave] = litros.GetValueOrDefault(tipo.Clave)
                    + k.Cantidad;
            }
        }
        return litros;
    }

    private static bool TrasladaIeps(ConceptoIepsHistorial k)
        => k.IepsTrasladado.HasValue
            || k.Impuestos.Any(EsTrasladoIeps);

    private static bool EsTrasladoIeps(ImpuestoIepsHistorial i)
        => i.Tipo == "Traslado" && i.Impuesto == Ieps;

    private static bool EsExento(string? tipoFactor)
        => string.Equals(
            tipoFactor?.Trim(), "Exento", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clasifica las retenciones de ISR e IVA con importe por la tasa
    /// que las origina y el régimen del emisor; las de ISR van primero.
    /// </summary>
    private static string EtiquetaTipoRetencion(
        CfdiDescargado c,
        IReadOnlyList<CfdiImpuesto> retenciones,
        IReadOnlyList<CfdiImpuesto> traslados,
        decimal? subtotalMxn)
    {
        if (c.TipoComprobante is not ("I" or "E" or "P"))
            return string.Empty;

        var tipos = new List<string>();
        // Zero or negative amounts and taxes other than ISR and IVA get no label.
        foreach (var r in retenciones.Where(f =>
            f.ImporteMxn > 0m
            && f.Impuesto is Isr or Iva))
        {
            var tasa = TasaDeRetencion(r, retenciones, traslados, subtotalMxn);
            // The filter above admits only ISR and IVA, so anything not ISR here is IVA.
            var tipo = r.Impuesto == Isr
                ? "ISR ret. " + TipoIsr(c, tasa)
                : "IVA ret. " + TipoIva(c, tasa);
            if (!tipos.Contains(tipo))
                tipos.Add(tipo);
        }

        // OrderBy is stable, so labels keep their first-seen order within each tax.
        var ordenados = tipos.OrderBy(e => e.StartsWith("ISR",
            StringComparison.Ordinal) ? 0 : 1);
        return string.Join(SeparadorTipos, ordenados);
    }

    /// <summary>
    /// Tasa de retención delatada por el atributo TasaOCuota, o, a
    /// falta, por la proporción del total retenido del impuesto sobre
    /// la suma de las bases de los traslados, o sobre el subtotal
    /// cuando no hay bases; sin ninguno, la tasa queda nula.
    /// </summary>
    private static decimal? TasaDeRetencion(
        CfdiImpuesto r,
        IReadOnlyList<CfdiImpuesto> retenciones,
        IReadOnlyList<CfdiImpuesto> traslados,
        decimal? subtotalMxn)
    {
        if (r.TasaOCuota is { } tasa)
            return tasa;
        // This sums every withholding of the same tax, so several rows of one tax yield the same
        // rate and the same label.
        var retenido = retenciones
            .Where(f => f.Impuesto == r.Impuesto)
            .Sum(f => f.ImporteMxn);
        var bases = traslados
            .Where(f => f.BaseMxn.HasValue)
            .Select(f => f.BaseMxn!.Value)
            .ToList();
        var totalBase = bases.Sum();
        // El denominador: la suma de las bases de los traslados; sin
        // ellas, el subtotal.
        if (bases.Count > 0 && totalBase > 0m)
            return retenido / totalBase;
        if (subtotalMxn is > 0m)
            return retenido / subtotalMxn.Value;
        return null;
    }

    /// <summary>
    /// RESICO por régimen o por una tasa del 1 % al 1.5 %; si no,
    /// arrendamiento, servicios profesionales u otra.
    /// </summary>
    private static string TipoIsr(CfdiDescargado c, decimal? tasa)
    {
        // The RESICO check runs first, so a RESICO emitter is never labelled arrendamiento. Both
        // range ends are inclusive, so 0.010 and 0.015 match.
        if (Regimen(c) == RegimenResico
            || TasaEntre(tasa, TasaRicoMin, TasaRicoMax))
            return "RESICO";
        if (EsArrendamiento(c))
            return "arrendamiento";
        if (Regimen(c) == RegimenServiciosProfesionales)
            return "servicios profesionales";
        return "otra";
    }

    /// <summary>
    /// Vale la primera coincidencia: hasta 4.5 %, fletes; de más de
    /// 4.5 % a menos de 8 %, servicios especializados; si no, por
    /// arrendamiento o régimen del emisor.
    /// </summary>
    private static string TipoIva(CfdiDescargado c, decimal? tasa)
    {
        // The first match wins. For example, 0.04 is labelled fletes even for a lease. A null rate
        // skips both ranges.
        if (tasa is > 0m and <= TasaFletesMax)
            return "fletes";
        if (tasa is > TasaFletesMax and < TasaEspecializadosMax)
            return "servicios especializados";
        if (EsArrendamiento(c))
            return "arrendamiento";
        if (Regimen(c) == RegimenServiciosProfesionales)
            return "servicios profesionales";
        if (Regimen(c) == RegimenResico)
            return "RESICO";
        return "otra";
    }

    private static bool TasaEntre(decimal? tasa, decimal minimo, decimal maximo)
        => tasa is { } t && t >= minimo && t <= maximo;

    /// <summary>
    /// A single concept with a property account marks the invoice as a lease, whatever the regime.
    /// </summary>
    private static bool EsArrendamiento(CfdiDescargado c)
        => Regimen(c) == RegimenArrendamiento
        || c.ConceptosConCuentaPredial > 0;

    /// <summary>
    /// El régimen fiscal del emisor, sin espacios de envoltura.
    /// </summary>
    private static string? Regimen(CfdiDescargado c)
        => c.RegimenFiscalEmisor?.Trim();

    /// <summary>
    /// Suma en MXN los impuestos candidatos, o null si no son
    /// convertibles o no hay ninguno.
    /// </summary>
    private static decimal? MxnConvertiblePago(
        IEnumerable<CfdiImpuesto> candidatas,
        ref bool convertible)
    {
        if (!convertible || !candidatas.Any())
            return null;
        return candidatas.Sum(f => f.ImporteMxn);
    }
}
