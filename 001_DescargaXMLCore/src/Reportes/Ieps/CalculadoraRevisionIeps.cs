using System.Globalization;

namespace DescargaXML.Core.Reportes.Ieps;

/// <summary>
/// Revisión del IEPS de un CFDI: la base de IVA se reconstruye como "Importe − Descuento + ΣIEPS"
/// y se comprueba contra el IVA asentado.
/// </summary>
public static class CalculadoraRevisionIeps
{
	public const int DecimalesMoneda = 2;

	private const string Traslado = "Traslado";

	/// <summary>IEPS</summary>
	private const string Ieps = "003";

	/// <summary>IVA</summary>
	private const string Iva = "002";

	/// <summary>Margen mínimo que excluye el límite superior.</summary>
	private static readonly decimal MinimoAnexo = 0.000000000001m;

	/// <summary>Estados que cuentan como error de IVA.</summary>
	private static readonly EstadoRevisionIeps[] EstadosConErrorIva =
	[
		EstadoRevisionIeps.IepsSobreIva,
		EstadoRevisionIeps.IvaSinIeps,
		EstadoRevisionIeps.IvaNoCuadra,
	];

	/// <summary>
	/// Revisa los conceptos de un CFDI y consolida el resultado del comprobante.
	/// </summary>
	/// <param name="sinDetalle">
	/// <c>true</c> si el XML guardado no permite reconstruir impuestos por concepto.
	/// </param>
	/// <param name="moneda">ISO 4217 del comprobante (MXN, USD, XXX…).</param>
	/// <param name="tipoCambio">Tipo de cambio al peso.</param>
	/// <param name="decimales">Decimales de redondeo.</param>
	public static ResultadoCalculoRevisionIeps Revisar(
		IReadOnlyList<ConceptoRevision> conceptos,
		bool sinDetalle,
		string moneda,
		decimal? tipoCambio,
		int decimales = DecimalesMoneda)
	{
		if (sinDetalle)
		{
			return new ResultadoCalculoRevisionIeps(EstadoRevisionIeps.SinDetalle, [], null);
		}

		var revisados = new List<ConceptoRevisado>();
		// Shortfall in the document's currency: expected minus declared IVA, with a missing
		// declared IVA counted as 0. Over-declared IVA makes it negative. It is converted to pesos
		// only at the end.
		decimal? ivaSinIeps = 0m;

		foreach (var concepto in conceptos)
		{
			var revisado = RevisarConcepto(concepto, decimales);
			// Concepts without an IEPS transfer are left out and never change the state.
			if (revisado is null)
				continue;

			revisados.Add(revisado);

			if (revisado.IvaEsperado is { } esperado && EstadosConErrorIva.Contains(revisado.Estado))
			{
				ivaSinIeps += esperado - (revisado.IvaCfdi ?? 0m);
			}
		}

		// The worst state by severity wins; with nothing revised the result is Correcto.
		var estado = revisados.Aggregate(EstadoRevisionIeps.Correcto,
			(peor, r) => Peor(peor, r.Estado));

		return new ResultadoCalculoRevisionIeps(
			estado,
			revisados,
			ConversionMoneda.AMxn(ivaSinIeps ?? 0m, moneda, tipoCambio));
	}

	private static ConceptoRevisado? RevisarConcepto(ConceptoRevision concepto, int decimales)
	{
		// Solo interesan los conceptos que traen IEPS.
		var traslados = concepto.Impuestos
			.Where(i => EsTraslado(i, Ieps))
			.ToList();

		if (traslados.Count == 0)
			return null;

		var ieps = traslados.Sum(i => i.Importe ?? 0m);

		var ivaCfdi = concepto.Impuestos
			.Where(i => EsTraslado(i, Iva))
			.ToList();

		// Null here means the concept has no IVA transfer, which is kept apart from an IVA of
		// zero.
		decimal? ivaTotal = ivaCfdi.Count == 0 ? null : ivaCfdi.Sum(i => i.Importe ?? 0m);

		// Example: Importe 100, Descuento 10 gives base 90.
		var baseCalculo = concepto.Importe - (concepto.Descuento ?? 0m);
		var unidad = Unidad(decimales);

		var iepsCalculado = traslados
			.Select(t => RevisarTrasladoIeps(t, baseCalculo, ivaTotal, decimales))
			.ToList();

		var esperados = iepsCalculado
			.Where(r => r.Esperado.HasValue)
			.Select(r => r.Esperado!.Value)
			.ToList();

		decimal? iepsEsperado = esperados.Count == 0 ? null : esperados.Sum();

		var estado = iepsCalculado.Aggregate(EstadoRevisionIeps.Correcto,
			(peor, r) => Peor(peor, r.Estado));

		// IVA sobre base + IEPS.
		var traslDIva = ivaCfdi
			.Where(i => Igual(i.TipoFactor, "Tasa") && (i.TasaOCuota ?? 0m) > 0m)
			.ToList();

		decimal? ivaEsperado = null;
		var estadoIva = EstadoRevisionIeps.Correcto;
		var muestra = traslDIva.FirstOrDefault();

		foreach (var i in traslDIva)
		{
			var tasa = i.TasaOCuota!.Value;
			var baseImporte = i.Base ?? 0m;

			// Rounded per transfer, then summed. Example: base 90, IEPS 7.20 and rate 0.16 give
			// 97.20 × 0.16 = 15.552, so 15.55.
			ivaEsperado = (ivaEsperado ?? 0m) + Redondear((baseCalculo + ieps) * tasa, decimales);

			var estadoI = EstadoRevisionIeps.Correcto;

			var conIeps = Math.Abs(baseImporte - baseCalculo);
			var sinIeps = Math.Abs(baseImporte - (baseCalculo + ieps));

			// The declared IVA base must equal the base without IEPS and be nearer to it than to
			// base plus IEPS. Requiring IEPS above zero keeps the two bases from being the same.
			if (ieps > 0m && conIeps <= unidad && conIeps < sinIeps)
			{
				estadoI = EstadoRevisionIeps.IvaSinIeps;
			}
			else if (sinIeps <= unidad
				&& DentroLimites(i.Importe ?? 0m, baseImporte, tasa, decimales))
			{
				// A matching transfer leaves the state untouched.
				continue;
			}
			else
			{
				estadoI = EstadoRevisionIeps.IvaNoCuadra;
			}

			estadoIva = Peor(estadoIva, estadoI);
		}

		return new ConceptoRevisado(
			concepto.NumConcepto,
			concepto.ClaveProdServ,
			concepto.Descripcion,
			concepto.Importe,
			BaseIeps: traslados[0].Base,
			FactorIeps: string.Join(" + ", traslados.Select(t => t.TipoFactor ?? "sin factor")),
			TasaOCuotaIeps: string.Join(" + ", traslados.Select(TextoTasaOCuota)),
			IepsCfdi: ieps,
			IepsEsperado: iepsEsperado,
			BaseIva: muestra?.Base,
			TasaIva: muestra?.TasaOCuota,
			IvaCfdi: ivaTotal,
			IvaEsperado: ivaEsperado,
			Estado: Peor(estado, estadoIva));
	}

	private static (decimal? Esperado, EstadoRevisionIeps Estado) RevisarTrasladoIeps(
		ImpuestoConceptoRevision t, decimal baseCalculo, decimal? ivaCfdi, int d)
	{
		var unidad = Unidad(d);
		var baseImporte = t.Base ?? 0m;
		var tasa = t.TasaOCuota ?? 0m;
		var importe = t.Importe ?? 0m;

		if (Igual(t.TipoFactor, "Tasa"))
		{
			var esperado = Redondear(baseImporte * tasa, d);

			// IEPS calculado sobre el valor más el IVA.
			if (Math.Abs(baseImporte - (baseCalculo + (ivaCfdi ?? 0m))) <= unidad
				&& Math.Abs(baseImporte - baseCalculo) > unidad)
			{
				return (esperado, EstadoRevisionIeps.IepsSobreIva);
			}

			// La base declarada excede la del concepto o el importe no cabe en los límites.
			if (baseImporte > baseCalculo + unidad || !DentroLimites(importe, baseImporte, tasa, d))
			{
				return (esperado, EstadoRevisionIeps.IepsNoCuadra);
			}

			return (esperado, EstadoRevisionIeps.Correcto);
		}

		if (Igual(t.TipoFactor, "Cuota"))
		{
			var esperado = Redondear(baseImporte * tasa, d);
			return (esperado, DentroLimites(importe, baseImporte, tasa, d)
				? EstadoRevisionIeps.Correcto
				: EstadoRevisionIeps.IepsNoCuadra);
		}

		// Any other factor, including none, has no expected amount and counts as correct.
		return (null, EstadoRevisionIeps.Correcto);
	}

	/// <summary>
	/// Tasa o cuota en texto para el usuario: la tasa en porcentaje y la cuota en pesos.
	/// </summary>
	private static string TextoTasaOCuota(ImpuestoConceptoRevision t)
	{
		if (t.TasaOCuota is not { } valor)
			return "—";

		if (Igual(t.TipoFactor, "Tasa"))
			return Numero(valor * 100m) + "%";

		if (Igual(t.TipoFactor, "Cuota"))
			return "$" + Numero(valor);

		return Numero(valor);
	}

	/// <summary>
	/// Número sin ceros a la derecha, con formato invariante.
	/// </summary>
	private static string Numero(decimal v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

	/// <summary>
	/// ¿El importe asentado cabe entre los importes mínimo y máximo consistentes con la
	/// base y el factor declarados?
	/// </summary>
	private static bool DentroLimites(decimal importe, decimal baseImporte, decimal tasaOCuota, int decimales)
	{
		// Example: base 90.00 at 0.08 with 2 decimals accepts 7.19 up to 7.21. MinimoAnexo
		// excludes base + half unit, which would round to the next base.
		var mitadUnidad = Unidad(decimales) / 2m;
		var minimo = Truncar((baseImporte - mitadUnidad) * tasaOCuota, decimales);
		var maximo = Techo((baseImporte + mitadUnidad - MinimoAnexo) * tasaOCuota, decimales);
		return importe >= minimo && importe <= maximo;
	}

	private static EstadoRevisionIeps Peor(EstadoRevisionIeps a, EstadoRevisionIeps b)
		=> NombresRevisionIeps.Gravedad(b) > NombresRevisionIeps.Gravedad(a) ? b : a;

	private static bool EsTraslado(ImpuestoConceptoRevision i, string codigo)
		=> string.Equals(i.Tipo, Traslado, StringComparison.OrdinalIgnoreCase)
			&& i.Impuesto == codigo;

	private static bool Igual(string? valor, string esperado)
		=> string.Equals(valor?.Trim(), esperado, StringComparison.OrdinalIgnoreCase);

	private static decimal Escala(int d)
	{
		// A negative d leaves the scale at 1, so the unit is 1.
		decimal e = 1;
		for (var i = 0; i < d; i++) e *= 10;
		return e;
	}

	private static decimal Unidad(int d) => 1m / Escala(d);

	/// <summary>
	/// Midpoints go away from zero: 0.125 gives 0.13.
	/// </summary>
	private static decimal Redondear(decimal x, int d) => Math.Round(x, d, MidpointRounding.AwayFromZero);

	private static decimal Truncar(decimal x, int d) => Math.Truncate(x * Escala(d)) / Escala(d);

	private static decimal Techo(decimal x, int d) => Math.Ceiling(x * Escala(d)) / Escala(d);
}
