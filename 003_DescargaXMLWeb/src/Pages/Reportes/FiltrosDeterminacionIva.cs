using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Los filtros de la determinación del IVA —tipo de comprobante, forma de
/// pago, contraparte, método de pago, etiqueta, sugerencia, lado e importe—
/// más el texto libre. Es un registro de valor: igualdad por contenido.
/// </summary>
public sealed record FiltrosDeterminacionIva(
	SeleccionLista Tipos,
	SeleccionLista Formas,
	SeleccionLista Contrapartes,
	SeleccionLista Metodos,
	SeleccionLista Etiquetas,
	SeleccionLista Sugerencias,
	SeleccionLista Lados,
	decimal? ImporteMin,
	decimal? ImporteMax,
	string? Texto)
{
	public static IReadOnlyList<OpcionLista> OpcionesTipos { get; } =
		[
			new("I", "I Ingreso", "i ingreso"),
			new("E", "E Egreso (nota de crédito)", "e egreso nota de credito"),
			new("P", "P Pago (complemento)", "p pago complemento"),
		];

	public static IReadOnlyList<OpcionLista> OpcionesMetodos { get; } =
		[
			new("PUE", "PUE Pago en una exhibición", "pue una exhibicion"),
			new("PPD", "PPD Pagos (complemento)", "ppd parcialidades pagos"),
		];

	public static IReadOnlyList<OpcionLista> OpcionesEtiquetas { get; } =
		[
			new("ANTICIPO", "Anticipo", "anticipo"),
			new(ClaveAplicacion, "Aplicación de anticipo", "aplicacion de anticipo"),
			new("SIN", "Sin etiqueta", "sin etiqueta"),
		];

	/// <summary>
	/// This must stay equal to the key in OpcionesEtiquetas, because ClaveEtiqueta returns it for
	/// "Anticipo" rows.
	/// </summary>
	public const string ClaveAnticipo = "ANTICIPO";

	public const string ClaveAplicacion = "APLICACION";

	public static IReadOnlyList<OpcionLista> OpcionesSugerencias { get; } =
		[
			new(TratamientoNotaPpd.Considerar.ToString().ToUpperInvariant(),
				TextosIva.Tratamiento(TratamientoNotaPpd.Considerar), "considerar"),
			new(TratamientoNotaPpd.NoConsiderar.ToString().ToUpperInvariant(),
				TextosIva.Tratamiento(TratamientoNotaPpd.NoConsiderar), "no considerar"),
			new(TratamientoNotaPpd.SoloParteCobrada.ToString().ToUpperInvariant(),
				TextosIva.Tratamiento(TratamientoNotaPpd.SoloParteCobrada), "solo la parte cobrada"),
		];

	public static IReadOnlyList<OpcionLista> OpcionesLados { get; } =
		[
			new(Core.Impuestos.Iva.LadoIva.Emitido.ToString().ToUpperInvariant(), "Emitidas", "emitidas"),
			new(Core.Impuestos.Iva.LadoIva.Recibido.ToString().ToUpperInvariant(), "Recibidas", "recibidas"),
		];

	/// <summary>
	/// A "P" row is classed as PPD and every other type as PUE, so the method filter works from the
	/// invoice type, not from a stored method.
	/// </summary>
	public static string Metodo(RenglonIva r) => r.Tipo == "P" ? "PPD" : "PUE";

	/// <summary>La clave de la etiqueta del renglón; null si no tiene una conocida.</summary>
	public static string? ClaveEtiqueta(RenglonIva r) => r.Etiqueta switch
	{
		"Anticipo" => ClaveAnticipo,
		"Aplicación de anticipo" => ClaveAplicacion,
		_ => null,
	};

	public IEnumerable<RenglonCalculado> Aplicar(IEnumerable<RenglonCalculado> filas) =>
		filas.Where(f => this.Coincide(f.Renglon, f.IvaEfectivo));

	/// <summary>
	/// Notes are also narrowed by suggestion and side. Plain rows never are.
	/// </summary>
	public IEnumerable<NotaPpdAnalizada> AplicarNotas(IEnumerable<NotaPpdAnalizada> notas) =>
		notas.Where(n => Sugerencias.Coincide(n.Analisis.Sugerencia.ToString())
			&& Lados.Coincide(n.Nota.Lado.ToString())
			&& this.Coincide(n.Nota, n.IvaQueResta));

	/// <summary>
	/// Cancelled rows carry no computed IVA, so the absolute sum of the three rates is used
	/// instead: -160 + -8 + 0 gives 168.
	/// </summary>
	public IEnumerable<RenglonIvaCfdi> AplicarCancelados(IEnumerable<RenglonIvaCfdi> cancelados) =>
		cancelados.Where(c => this.Coincide(c.Renglon, Math.Abs(c.Renglon.Iva16 + c.Renglon.Iva8 + c.Renglon.IvaOtras)));

	private bool Coincide(RenglonIva r, decimal iva)
	{
		if (!Tipos.Coincide(r.Tipo) ||
			!Formas.Coincide(r.FormaPago) ||
			!Contrapartes.Coincide(r.Contraparte) ||
			!Metodos.Coincide(Metodo(r)) ||
			!Etiquetas.Coincide(ClaveEtiqueta(r)))
		{
			return false;
		}

		// Bounds are compared with the absolute IVA, so a credit note with IVA -150 passes a range
		// of 100 to 200.
		var importe = Math.Abs(iva);
		if (ImporteMin is { } min && importe < min)
		{
			return false;
		}

		if (ImporteMax is { } max && importe > max)
		{
			return false;
		}

		if (string.IsNullOrWhiteSpace(Texto))
		{
			return true;
		}

		// En todas las columnas a la vez: un folio o un RFC a medio teclear
		// acotan, sin tener que saber en cuál columna está.
		var texto = Texto.Trim();

		// Null columns are skipped, and case is ignored.
		return new[] { r.Uuid, r.UuidFactura, r.Contraparte, r.NombreContraparte, r.Nota }.Any(x => x?.Contains(texto, StringComparison.OrdinalIgnoreCase) == true);
	}

	/// <summary>Cada RFC con su nombre, en orden, y al final la opción sin RFC.</summary>
	public static IReadOnlyList<OpcionLista> OpcionesContrapartes(IEnumerable<RenglonIva> filas) =>
		[.. filas.Where(r => !string.IsNullOrWhiteSpace(r.Contraparte))
			.GroupBy(r => r.Contraparte.Trim().ToUpperInvariant())
			.OrderBy(g => g.Key)
			.Select(g =>
			{
				// RFCs are grouped trimmed and upper-cased, so "abc1 " and "ABC1" give one option.
				// Its name is the first non-blank one found.
				var nombre = g.Select(r => r.NombreContraparte).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
				var etiqueta = nombre is null ? g.Key : $"{g.Key} {nombre}";
				return new OpcionLista(g.Key, etiqueta, etiqueta.ToLowerInvariant());
			}), new("SIN", "Sin RFC", "sin rfc")];
}
