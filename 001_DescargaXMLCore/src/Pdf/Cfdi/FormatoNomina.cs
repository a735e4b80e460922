/*
 * Lays out a payroll 1.2 receipt into a MigraDoc section from a CfdiCompleto. Construir appends
 * blocks to the section in a fixed order: the shared header with the employer registration, a
 * two-column employee and period block, a side-by-side perceptions and deductions table, an
 * optional other-payments table, the totals closing, the signature acknowledgment, related
 * documents, stamp and footer. Every helper adds to the end of the same section, so the call order
 * is the printed order. Unir merges optional text pieces with " · " and yields null when none
 * remain, which lets each data line receive null for a missing value.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Pdf.Cfdi;

/// <summary>Representación de impresión del recibo de nómina 1.2: cabecera de emisión, datos del empleado
/// y del periodo, percepciones y deducciones, otros pagos, totales y acuse de recepción del trabajador.</summary>
internal static class FormatoNomina
{
	/// <summary>Nueve columnas en cm: percepciones, una columna de separación y deducciones.</summary>
	private static readonly double[] Anchos = [1.1, 1.1, 4.4, 2.1, 0.6, 1.1, 1.1, 4.4, 2.1];

	/// <summary>Importes al margen derecho de su columna.</summary>
	private static readonly bool[] Derecha = [false, false, false, true, false, false, false, false, true];

	/// <summary>
	/// Printed in the wide left cell of the signature row built by Firma, beside the employee
	/// signature line.
	/// </summary>
	private const string Leyenda =
		"Se puso a mi disposición el archivo XML correspondiente y recibí de la empresa arriba mencionada la cantidad neta a que este documento se refiere, conforme con las percepciones y deducciones que en él aparecen.";

	/// <summary>
	/// Reads c.Nomina and its Empleado with no null check, so it expects a payroll CFDI. The totals
	/// closing uses c.Total from the voucher itself rather than a sum of the table rows.
	/// </summary>
	public static void Construir(Section s, CfdiCompleto c)
	{
		var n = c.Nomina;
		var emp = n.Empleado;

		// The payroll header passes the employer registration number; the payment format passes
		// null here.
		BloquesCfdi.Encabezado(s, c, n.RegistroPatronal);

		// Returns two containers side by side: the left one takes the employee data and the right
		// one the period data.
		var (empleado, periodo) = BloquesCfdi.ColumnasPartes(s);

		EstiloCfdi.TituloSeccion(empleado, "Empleado");
		var nombre = empleado.AddParagraph();
		nombre.Format.Font.Name = "Selawik Semibold";
		nombre.Format.Font.Size = Unit.FromPoint(9.5);
		nombre.Format.SpaceAfter = Unit.FromPoint(2);
		// Example: employee number "15" and name "ANA" give "15 · ANA". If one is blank only the
		// other is printed, and if both are blank the text is null.
		EstiloCfdi.Texto(nombre, Unir(emp.NumEmpleado, c.NombreReceptor), 40);
		EstiloCfdi.Dato(empleado, "RFC", c.RfcReceptor, 2.9, true);
		EstiloCfdi.Dato(empleado, "CURP", emp.Curp, 2.9, true);
		EstiloCfdi.Dato(empleado, "NSS", emp.NumSeguridadSocial, 2.9, true);
		EstiloCfdi.Dato(empleado, "Régimen fiscal",
			CatalogoCfdi.Describir(CatalogoCfdi.RegimenFiscal, c.RegimenFiscalReceptor), 2.9);
		EstiloCfdi.Dato(empleado, "Domicilio fiscal",
			c.DomicilioFiscalReceptor is { Length: > 0 } cp ? "C.P. " + cp : null, 2.9);
		EstiloCfdi.Dato(empleado, "Puesto · Depto.", Unir(emp.Puesto, emp.Departamento), 2.9);

		EstiloCfdi.TituloSeccion(periodo, "Periodo");
		// The period is shown only when both dates exist; if either one is missing the value is
		// null.
		EstiloCfdi.Dato(periodo, "Periodo",
			n.FechaInicialPago is { } d1 && n.FechaFinalPago is { } d2
				? EstiloCfdi.Fecha(d1) + " al " + EstiloCfdi.Fecha(d2) : null, 3.6);
		EstiloCfdi.Dato(periodo, "Periodicidad",
			Unir(CatalogoCfdi.Describir(CatalogoCfdi.PeriodicidadPago, emp.PeriodicidadPago),
				CatalogoCfdi.Describir(CatalogoCfdi.TipoNomina, n.TipoNomina)), 3.6);
		EstiloCfdi.Dato(periodo, "Días pagados",
			n.NumDiasPagados is { } dias ? EstiloCfdi.Numero(dias) : null, 3.6);
		EstiloCfdi.Dato(periodo, "Fecha de pago",
			n.FechaPago is { } fp ? EstiloCfdi.Fecha(fp) : null, 3.6);
		EstiloCfdi.Dato(periodo, "Inicio relación laboral",
			emp.FechaInicioRelLaboral is { } irl ? EstiloCfdi.Fecha(irl) : null, 3.6);
		EstiloCfdi.Dato(periodo, "Jornada · Contrato",
			Unir(CatalogoCfdi.Describir(CatalogoCfdi.TipoJornada, emp.TipoJornada),
				CatalogoCfdi.Describir(CatalogoCfdi.TipoContrato, emp.TipoContrato)), 3.6);
		// Each salary is formatted only when present, so a missing SBC leaves just the SDI amount,
		// with no separator.
		EstiloCfdi.Dato(periodo, "SBC · SDI",
			Unir(emp.SalarioBaseCotApor is { } sbc ? EstiloCfdi.Dinero(sbc) : null,
				emp.SalarioDiarioIntegrado is { } sdi ? EstiloCfdi.Dinero(sdi) : null), 3.6);

		EstiloCfdi.Espacio(s, 8);
		PercepcionesYDeducciones(s, n);
		OtrosPagos(s, n);

		// Missing totals print as 0. The deductions amount is prefixed with "-" to show that it is
		// subtracted.
		var otros = new List<(string Etiqueta, string Valor)>
		{
			("Percepciones", EstiloCfdi.Dinero(n.TotalPercepciones ?? 0)),
			("Otros pagos", EstiloCfdi.Dinero(n.TotalOtrosPagos ?? 0)),
			("Deducciones", "-" + EstiloCfdi.Dinero(n.TotalDeducciones ?? 0))
		};
		BloquesCfdi.Cierre(s, EstiloCfdi.ImporteConLetraONull(c.Total, c.Moneda), otros,
			("Total del recibo", EstiloCfdi.Dinero(c.Total)));

		Firma(s);
		BloquesCfdi.Relacionados(s, c);
		BloquesCfdi.Timbre(s, c, "CFDI " + c.Version + " · Nómina 1.2");
		BloquesCfdi.Pie(s);
	}

	/// <summary>
	/// Pairs the i-th perception with the i-th deduction on one row, so the row count is the larger
	/// list. Example: 3 perceptions and 1 deduction give 3 rows, and rows 2 and 3 have the
	/// deduction side empty, with its bottom borders cleared by SinLinea.
	/// </summary>
	private static void PercepcionesYDeducciones(Section s, NominaCfdi n)
	{
		var t = EstiloCfdi.NuevaTabla(s, Anchos,
			["Tipo", "Clave", "Percepción", "Importe", "", "Tipo", "Clave", "Deducción", "Importe"], Derecha);

		// La columna de separación entre percepciones y deducciones queda sin fondo de encabezado.
		t.Rows[0].Cells[4].Shading.Color = Colors.White;

		var filas = Math.Max(n.Percepciones.Count, n.Deducciones.Count);
		for (var i = 0; i < filas; i++)
		{
			var r = EstiloCfdi.FilaDatos(t, Derecha);
			// The 0.6 cm separator column never gets a bottom border, so the two lists read as
			// separate tables.
			r.Cells[4].Borders.Bottom.Width = Unit.Zero;

			if (i < n.Percepciones.Count)
			{
				var p = n.Percepciones[i];
				r.Cells[0].AddParagraph(p.TipoPercepcion);
				r.Cells[1].AddParagraph(p.Clave ?? "");
				EstiloCfdi.Linea_(r.Cells[2], p.Concepto, 8.5, false, false, 28);
				// Marks a perception as "Exento" only when nothing of it is taxed and the exempt
				// part is positive. A mixed taxed and exempt perception gets no mark.
				if (p.ImporteGravado == 0 && p.ImporteExento > 0) EstiloCfdi.Linea_(r.Cells[2], "Exento", 7.5, true, false, 60);
				r.Cells[3].AddParagraph(EstiloCfdi.Dinero(p.Importe));
			}
			else SinLinea(r, 0, 3);

			if (i < n.Deducciones.Count)
			{
				var dd = n.Deducciones[i];
				r.Cells[5].AddParagraph(dd.TipoDeduccion);
				r.Cells[6].AddParagraph(dd.Clave ?? "");
				EstiloCfdi.Linea_(r.Cells[7], dd.Concepto, 8.5, false, false, 28);
				r.Cells[8].AddParagraph(EstiloCfdi.Dinero(dd.Importe));
			}
			else SinLinea(r, 5, 8);
		}

		// Subtotal de cada lado.
		var tot = EstiloCfdi.FilaDatos(t, Derecha);
		// The subtotal row keeps the same borderless separator, and each side shows its total with
		// a breakdown line under the label.
		tot.Cells[4].Borders.Bottom.Width = Unit.Zero;
		Total(tot.Cells[2], tot.Cells[3], "Total percepciones", n.TotalPercepciones,
			"Gravado " + EstiloCfdi.Dinero(n.TotalGravado ?? 0) + " · Exento " + EstiloCfdi.Dinero(n.TotalExento ?? 0));
		Total(tot.Cells[7], tot.Cells[8], "Total deducciones", n.TotalDeducciones,
			"Impuestos retenidos " + EstiloCfdi.Dinero(n.TotalImpuestosRetenidos ?? 0) +
			" · Otras " + EstiloCfdi.Dinero(n.TotalOtrasDeducciones ?? 0));

		EstiloCfdi.Espacio(s, 6);
	}

	/// <summary>
	/// Both bounds are inclusive: (0, 3) clears cells 0 through 3, which is the whole perceptions
	/// side.
	/// </summary>
	private static void SinLinea(Row r, int desde, int hasta)
	{
		for (var i = desde; i <= hasta; i++) r.Cells[i].Borders.Bottom.Width = Unit.Zero;
	}

	/// <summary>
	/// A null value prints as 0, the same as in the closing totals.
	/// </summary>
	private static void Total(Cell concepto, Cell importe, string etiqueta, decimal? valor, string detalle)
	{
		concepto.AddParagraph(etiqueta).Format.Font.Name = "Selawik Semibold";
		EstiloCfdi.Linea_(concepto, detalle, 7.5, true, false, 28);
		importe.AddParagraph(EstiloCfdi.Dinero(valor ?? 0)).Format.Font.Name = "Selawik Semibold";
	}

	/// <summary>
	/// Returns before creating anything when the list is empty, so no header-only table appears. It
	/// uses the same widths as the perceptions side, 8.7 cm in all.
	/// </summary>
	private static void OtrosPagos(Section s, NominaCfdi n)
	{
		if (n.OtrosPagos.Count == 0) return;

		var anchos = new[] { 1.1, 1.1, 4.4, 2.1 };
		var derecha = new[] { false, false, false, true };
		var t = EstiloCfdi.NuevaTabla(s, anchos, ["Tipo", "Clave", "Otro pago", "Importe"], derecha);

		foreach (var o in n.OtrosPagos)
		{
			var r = EstiloCfdi.FilaDatos(t, derecha);
			r.Cells[0].AddParagraph(o.TipoOtroPago);
			r.Cells[1].AddParagraph(o.Clave ?? "");
			EstiloCfdi.Linea_(r.Cells[2], o.Concepto, 8.5, false, false, 28);
			// The subsidy line is added under the concept only when SubsidioCausado has a value.
			if (o.SubsidioCausado is { } sub) EstiloCfdi.Linea_(r.Cells[2], "Subsidio causado " + EstiloCfdi.Dinero(sub), 7.5, true, false, 60);
			r.Cells[3].AddParagraph(EstiloCfdi.Dinero(o.Importe));
		}
	}

	/// <summary>
	/// The three columns add up to 18 cm, the same as the nine table columns; the middle 0.8 cm
	/// column is an empty gap.
	/// </summary>
	private static void Firma(Section s)
	{
		EstiloCfdi.Espacio(s, 14);

		var t = s.AddTable();
		t.Borders.Width = Unit.Zero;
		t.AddColumn(Unit.FromCentimeter(10.8));
		t.AddColumn(Unit.FromCentimeter(0.8));
		t.AddColumn(Unit.FromCentimeter(6.4));

		var r = t.AddRow();
		// Bottom alignment lines up the signature caption with the last line of the legend.
		r.VerticalAlignment = VerticalAlignment.Bottom;

		EstiloCfdi.Linea_(r.Cells[0], Leyenda, 8.5, true, false, 60);

		var p = r.Cells[2].AddParagraph("Firma del empleado");
		p.Format.Alignment = ParagraphAlignment.Center;
		// The paragraph's top border is the line to sign on, and the 28 pt space before it leaves
		// room for the signature.
		p.Format.Borders.Top.Width = Unit.FromPoint(0.75);
		p.Format.Borders.Top.Color = EstiloCfdi.Tinta;
		p.Format.SpaceBefore = Unit.FromPoint(28);
	}

	/// <summary>
	/// Null, empty and whitespace-only parts are dropped and the order of the rest is kept.
	/// </summary>
	private static string? Unir(params string?[] partes)
	{
		var v = partes.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
		return v.Count > 0 ? string.Join(" · ", v) : null;
	}
}
