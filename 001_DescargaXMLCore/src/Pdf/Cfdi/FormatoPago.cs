/*
 * Lays out a payment receipt with the Pagos complement into a MigraDoc section. Construir writes
 * the header without an employer registration, then the receptor next to the complement totals,
 * then one block per payment through Pago, and finally related documents, stamp and footer. Each
 * payment block has a shaded four-cell strip of label and value pairs, an optional bank-details
 * table and a related-documents table. ImpuestoDr turns each tax of a related document into one
 * short text that is printed under the document's UUID.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Pdf.Cfdi;

/// <summary>Representación de impresión del comprobante de pago con complemento Pagos: receptor,
/// totales del complemento y un bloque por pago con sus documentos relacionados.</summary>
internal static class FormatoPago
{
	/// <summary>Documento relacionado · serie-folio · moneda · parcialidad · saldo anterior · pagado · saldo insoluto.</summary>
	private static readonly double[] Anchos = [6.2, 2.0, 1.6, 1.0, 2.4, 2.4, 2.4];

	/// <summary>
	/// Must have as many entries as Anchos, since both describe the same seven columns. The widths
	/// add up to 18 cm, and the partial-payment number and amounts are right-aligned.
	/// </summary>
	private static readonly bool[] Derecha = [false, false, false, true, true, true, true];

	/// <summary>
	/// Reads c.Pagos without a null check, so it expects a CFDI that carries the Pagos complement.
	/// </summary>
	public static void Construir(Section s, CfdiCompleto c)
	{
		var p = c.Pagos;

		BloquesCfdi.Encabezado(s, c, null);

		var (receptor, complemento) = BloquesCfdi.ColumnasPartes(s);
		BloquesCfdi.Receptor(receptor, c, "Receptor");

		EstiloCfdi.TituloSeccion(complemento, "Complemento de pago " + p.Version);
		// A missing MontoTotalPagos is passed as null; each entry of Totales is listed after it
		// with its own label.
		EstiloCfdi.Dato(complemento, "Total de pagos", p.MontoTotalPagos is { } t ? EstiloCfdi.Dinero(t) : null, 2.9);
		foreach (var tot in p.Totales) EstiloCfdi.Dato(complemento, tot.Etiqueta, EstiloCfdi.Dinero(tot.Importe), 2.9);

		EstiloCfdi.Espacio(s, 8);

		// Un bloque por pago.
		for (var i = 0; i < p.Pagos.Count; i++)
			Pago(s, p.Pagos[i], i + 1, p.Pagos.Count);

		BloquesCfdi.Relacionados(s, c);
		// The stamp caption here is just the CFDI version, while payroll adds its complement name.
		BloquesCfdi.Timbre(s, c, c.Version);
		BloquesCfdi.Pie(s);
	}

	/// <summary>
	/// numero is 1-based and total is the number of payments: the second of three is titled "Pago 2
	/// de 3".
	/// </summary>
	private static void Pago(Section s, PagoCfdi p, int numero, int total)
	{
		EstiloCfdi.TituloSeccion(s, $"Pago {numero} de {total}");

		var t = s.AddTable();
		t.Borders.Width = Unit.Zero;
		t.Shading.Color = EstiloCfdi.FondoSuave;
		t.LeftPadding = t.RightPadding = Unit.FromPoint(6);
		// Four 4.5 cm columns make 18 cm. The loop below writes datos[i] into cell i, so datos can
		// have at most four entries.
		for (var i = 0; i < 4; i++) t.AddColumn(Unit.FromCentimeter(4.5));

		var rotulos = t.AddRow();
		rotulos.TopPadding = Unit.FromPoint(5);
		var valores = t.AddRow();
		valores.BottomPadding = Unit.FromPoint(5);

		// Invariant culture with up to six decimals and no trailing zeros: 17.250000 prints as
		// "17.25" and 1 prints as "1".
		string? tc = p.TipoCambio is { } cambio ? cambio.ToString("0.######", CultureInfo.InvariantCulture) : null;

		// Fecha, forma de pago, moneda y monto del pago.
		var datos = new (string Rotulo, string Valor, bool Grande)[]
		{
			("Fecha de pago", EstiloCfdi.FechaHora(p.FechaPago), false),
			("Forma de pago", BloquesCfdi.FormaPago(p.FormaDePago), false),
			("Moneda", BloquesCfdi.MonedaConTipoCambio(p.Moneda, tc), false),
			("Monto", EstiloCfdi.Dinero(p.Monto), true)
		};

		for (var i = 0; i < datos.Length; i++)
		{
			var r = rotulos.Cells[i].AddParagraph(datos[i].Rotulo.ToUpperInvariant());
			r.Format.Font.Name = "Selawik Semibold";
			r.Format.Font.Size = Unit.FromPoint(6.5);
			r.Format.Font.Color = EstiloCfdi.Gris;

			var v = valores.Cells[i].AddParagraph();
			if (datos[i].Grande) v.Format.Font.Name = "Selawik Semibold";
			EstiloCfdi.Texto(v, datos[i].Valor, 30);
		}

		string?[] datosBanco = [p.NumOperacion, p.RfcEmisorCtaOrd, p.NomBancoOrdExt,
			p.CtaOrdenante, p.RfcEmisorCtaBen, p.CtaBeneficiario];

		// The bank table is created only when at least one bank field has text. Each field is then
		// passed even when it is null.
		if (datosBanco.Any(v => !string.IsNullOrWhiteSpace(v)))
		{
			var datosCfdi = s.AddTable();
			datosCfdi.Borders.Width = Unit.Zero;
			datosCfdi.AddColumn(Unit.FromCentimeter(18));

			var cel = datosCfdi.AddRow().Cells[0];
			EstiloCfdi.Dato(cel, "No. de operación", p.NumOperacion, 3.4, true);
			EstiloCfdi.Dato(cel, "RFC banco ordenante", p.RfcEmisorCtaOrd, 3.4, true);
			EstiloCfdi.Dato(cel, "Banco ordenante", p.NomBancoOrdExt, 3.4);
			EstiloCfdi.Dato(cel, "Cuenta ordenante", p.CtaOrdenante, 3.4, true);
			EstiloCfdi.Dato(cel, "RFC banco beneficiario", p.RfcEmisorCtaBen, 3.4, true);
			EstiloCfdi.Dato(cel, "Cuenta beneficiaria", p.CtaBeneficiario, 3.4, true);
		}

		EstiloCfdi.Espacio(s, 4);

		// With no related documents it returns before the table and its 8 pt trailing space,
		// leaving only the 4 pt space.
		if (p.Documentos.Count == 0) return;

		var docs = EstiloCfdi.NuevaTabla(s, Anchos,
			["Documento relacionado", "Serie-folio", "Moneda", "Parc.", "Saldo anterior", "Pagado", "Saldo insoluto"], Derecha);

		foreach (var d in p.Documentos)
		{
			var r = EstiloCfdi.FilaDatos(docs, Derecha);
			EstiloCfdi.Linea_(r.Cells[0], d.IdDocumento, 7.2, false, true, 40);

			// Método, objeto de impuesto e impuestos del documento van debajo del UUID que referencia.
			var detalle = new[]
			{
				d.MetodoPago is { Length: > 0 } mp ? "Método " + mp : null,
				d.ObjetoImp is { Length: > 0 } oi ? "Objeto imp. " + oi : null,
			}.Concat(d.Impuestos.Select(ImpuestoDr)).Where(x => x is not null);
			// Empty entries are dropped before joining. Example: method "PPD" plus one tax give
			// "Método PPD · " followed by that tax's text. With nothing left, no detail line is
			// written.
			if (string.Join(" · ", detalle) is { Length: > 0 } sd) EstiloCfdi.Linea_(r.Cells[0], sd, 7.5, true, false, 40);
			// Blank serie or folio is skipped: "A" and "120" give "A-120", folio alone gives
			// "120", and neither gives an empty line.
			EstiloCfdi.Linea_(r.Cells[1], string.Join("-", new[] { d.Serie, d.Folio }.Where(x => !string.IsNullOrWhiteSpace(x))), 8.5, false, false, 14);
			EstiloCfdi.Linea_(r.Cells[2], d.Moneda, 8.5, false, false, 60);
			if (d.Equivalencia is { } eq) EstiloCfdi.Linea_(r.Cells[2],
				"Equiv. " + eq.ToString("0.######", CultureInfo.InvariantCulture), 7.5, true, false, 60);
			// A missing parcialidad and missing amounts leave their cells empty rather than
			// showing 0.
			r.Cells[3].AddParagraph(d.NumParcialidad?.ToString() ?? "");
			r.Cells[4].AddParagraph(d.SaldoAnterior is { } sa ? EstiloCfdi.Dinero(sa) : "");
			r.Cells[5].AddParagraph(d.ImportePagado is { } im ? EstiloCfdi.Dinero(im) : "").Format.Font.Name = "Selawik Semibold";
			r.Cells[6].AddParagraph(d.SaldoInsoluto is { } si ? EstiloCfdi.Dinero(si) : "");
		}

		EstiloCfdi.Espacio(s, 8);
	}

	/// <summary>
	/// Uses the catalog name when the code is found and the raw code otherwise. "Exento" returns
	/// only the name and "exento", with no base. Type "Traslado" adds the rate; any other type is
	/// written as a retention. A missing base or amount prints as "-".
	/// </summary>
	private static string? ImpuestoDr(ImpuestoConceptoCfdi i)
	{
		var nombre = CatalogoCfdi.Impuesto.TryGetValue(i.Impuesto, out var n) ? n : i.Impuesto;
		if (i.TipoFactor == "Exento") return nombre + " exento";

		var clave = i.Tipo == "Traslado" ? nombre + " " + EstiloCfdi.Tasa(i.TasaOCuota, i.TipoFactor)
			: "Ret. " + nombre;
		return $"{clave}: base {(i.Base is { } b ? EstiloCfdi.Dinero(b) : "-")}, impuesto {(i.Importe is { } m ? EstiloCfdi.Dinero(m) : "-")}";
	}
}
