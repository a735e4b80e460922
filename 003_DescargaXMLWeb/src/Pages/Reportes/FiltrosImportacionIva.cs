using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Los filtros del Reporte Mensual de Importación —concepto, si entra o no al
/// mes, destino y origen—, más el texto libre.
/// </summary>
public sealed record FiltrosImportacionIva(
	SeleccionLista Conceptos,
	SeleccionLista Entra,
	SeleccionLista Destinos,
	SeleccionLista Origenes,
	string? Texto)
{
	public const string ClaveIva = "IVA";

	public const string ClaveIvaPrev = "IVAPREV";

	public const string ClaveSi = "SI";

	public const string ClaveNo = "NO";

	public const string ClaveDelMes = "MES";

	public const string ClaveTraido = "TRAIDO";

	/// <summary>
	/// These keys are ClaveIva and ClaveIvaPrev, which Concepto returns.
	/// </summary>
	public static IReadOnlyList<OpcionLista> OpcionesConceptos { get; } =
		[new(ClaveIva, "IVA", "iva"), new(ClaveIvaPrev, "IVA PREV", "iva prev prevalidacion")];

	public static IReadOnlyList<OpcionLista> OpcionesEntra { get; } = [new("SI", "Sí", "si"), new("NO", "No", "no")];

	public static IReadOnlyList<OpcionLista> OpcionesDestinos { get; } =
		[.. new[] { DestinoIva.Gravado, DestinoIva.Exento, DestinoIva.UsoComun, DestinoIva.Porcentaje }
			.Select(d => new OpcionLista(d.ToString().ToUpperInvariant(), TextosIva.Destino(d), TextosIva.Destino(d).ToLowerInvariant()))];

	public static IReadOnlyList<OpcionLista> OpcionesOrigenes { get; } =
		[new(ClaveDelMes, "Del mes", "del mes"), new(ClaveTraido, "Traído de otro mes", "traido de otro mes")];

	/// <summary>
	/// Only this exact label counts as IVA PREV. Any other row, whatever its label, is IVA.
	/// </summary>
	public static string Concepto(RenglonIva r) => r.Etiqueta == "IVA PREV importación" ? ClaveIvaPrev : ClaveIva;

	/// <summary>
	/// A row without a CFDI date belongs to the month. One with a date was brought in from another
	/// month.
	/// </summary>
	public static string Origen(RenglonIva r) => r.FechaCfdi is null ? ClaveDelMes : ClaveTraido;

	public IEnumerable<RenglonCalculado> Aplicar(IEnumerable<RenglonCalculado> filas) =>
		filas.Where(f =>
		{
			var r = f.Renglon;
			// Incluir is turned into SI or NO so it goes through the same list selection as the
			// other filters.
			if (!Conceptos.Coincide(Concepto(r)) ||
				!Entra.Coincide(r.Incluir ? ClaveSi : ClaveNo) ||
				!Destinos.Coincide(r.Destino.ToString().ToUpperInvariant()) ||
				!Origenes.Coincide(Origen(r)))
			{
				return false;
			}

			if (string.IsNullOrWhiteSpace(Texto))
			{
				return true;
			}

			var texto = Texto.Trim();
			var ivaSinMiles = r.Iva16.ToString("0.00"); // el IVA sin separador de miles
			var ivaConMiles = r.Iva16.ToString("N2");   // y con él, como se muestra
			return new[] { r.Uuid, r.Pedimento, ivaSinMiles, ivaConMiles }.Any(x => x?.Contains(texto, StringComparison.OrdinalIgnoreCase) == true);
		});
}
