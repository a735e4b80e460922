using System.Text.RegularExpressions;

using System.Globalization;

using System.Net;

using System.Text;



namespace DescargaXML.Core.Declaraciones;



/// <summary>
/// Optional text fields hold null, not an empty string, when their cell is blank; EstatusSat stays
/// null when the table has no status column.
/// </summary>
public sealed record FilaConsultaDeclaracion(

    string NumeroOperacion,

    string TipoDeclaracion,

    string? TipoComplementaria,

    string? LineaCaptura,

    DateTime FechaPresentacion,

    string Periodicidad,

    string Periodo,

    string? EstatusSat = null);



/// <summary>

/// Lee la tabla de declaraciones del listado.

///

/// Estructura HTML esperada:

///   &lt;thead&gt;&lt;tr&gt;&lt;th&gt;No. de Operacion&lt;/th&gt;...&lt;/tr&gt;&lt;/thead&gt;

///   &lt;tbody id="tableBody" ...&gt; ... &lt;/tbody&gt;

///

/// El encabezado valido es el primero que contiene la columna "No. de Operacion";

/// las filas se leen siempre del tbody "tableBody".

/// </summary>

public static class LectorTablaDeclaraciones
{
	private static readonly Regex Thead = new(@"<thead\b[^>]*>(.*?)</thead>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Th = new(@"<th\b[^>]*>(.*?)</th>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Tbody = new(

		@"<tbody\b[^>]*id\s*=\s*[""']tableBody[""'][^>]*>(.*?)</tbody>",

		RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Tr = new(@"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Td = new(@"<td\b[^>]*>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Etiquetas = new(@"<[^>]+>", RegexOptions.Singleline);

	/// <summary>
	/// Rows whose operation cell is not all digits, at least eight of them, are skipped.
	/// </summary>
	private static readonly Regex Operacion = new(@"^\d{8,}$");



	public static IReadOnlyList<FilaConsultaDeclaracion> Leer(string html)
	{
		List<FilaConsultaDeclaracion> filas = [];

		if (string.IsNullOrEmpty(html))
		{
			return filas;
		}

		List<string>? encabezados = null;

		foreach (Match thead in Thead.Matches(html))
		{
			List<string> celdas = Th.Matches(thead.Groups[1].Value)

				.Select(m => Normalizar(Texto(m.Groups[1].Value)))

				.ToList();

			// Headers are normalized first, so "No. de Operación" matches here, as does any casing
			// of it.
			if (celdas.Contains("no. de operacion"))
			{
				encabezados = celdas;
				break;
			}
		}

		// Sin encabezado reconocible no se puede leer nada con criterio: ante la duda, vacio.

		if (encabezados is null)
		{
			return filas;
		}

		// IndexOf gives -1 for a missing column; Celda reads -1 as an empty cell.
		int Col(string nombre) => encabezados.IndexOf(nombre);



		int colOperacion = Col("no. de operacion");

		int colTipo = Col("tipo de declaracion");

		int colComplementaria = Col("tipo de complementaria");

		int colLinea = Col("linea de captura");

		int colFecha = Col("fecha de presentacion");

		int colPeriodicidad = Col("periodicidad");

		int colPeriodo = Col("periodo");

		int colEstatus = Col("estatus");



		// Sin las columnas minimas no se lee ninguna fila.

		if (colTipo < 0 || colFecha < 0 || colPeriodicidad < 0 || colPeriodo < 0)
		{
			return filas;
		}



		Match cuerpo = Tbody.Match(html);

		if (!cuerpo.Success)
		{
			return filas;
		}



		// When an operation number repeats, only its first row is kept.
		HashSet<string> vistos = new();



		foreach (Match tr in Tr.Matches(cuerpo.Groups[1].Value))
		{
			List<string> celdas = Td.Matches(tr.Groups[1].Value)

				.Select(m => Texto(m.Groups[1].Value))

				.ToList();



			// Short rows read as empty strings instead of throwing on the index.
			string Celda(int i) => i >= 0 && i < celdas.Count ? celdas[i] : "";



			string operacion = Celda(colOperacion);

			if (!Operacion.IsMatch(operacion))
			{
				continue;
			}

			if (!vistos.Add(operacion))
			{
				continue;
			}



			// The date must be two-digit day and month and a four-digit year; a single-digit day
			// fails and drops the row.
			if (!DateTime.TryParseExact(Celda(colFecha), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
			{
				continue;
			}



			filas.Add(new FilaConsultaDeclaracion(

				operacion,

				Celda(colTipo),

				Vacio(Celda(colComplementaria)),

				Vacio(Celda(colLinea)),

				fecha,

				Celda(colPeriodicidad),

				Celda(colPeriodo),

				Vacio(Celda(colEstatus))));

		}



		return filas;

	}



	private static string? Vacio(string s) => s.Length == 0 ? null : s;



	/// <summary>
	/// Tags are stripped before decoding, so an escaped "&amp;lt;b&amp;gt;" survives as text.
	/// Example: "&lt;b&gt;A&amp;amp;B&lt;/b&gt;\n  C" gives "A&amp;B C".
	/// </summary>
	private static string Texto(string fragmento) =>

		Regex.Replace(WebUtility.HtmlDecode(Etiquetas.Replace(fragmento, "")), @"\s+", " ").Trim();



	/// <summary>

	/// Baja los encabezados a minusculas y sin tildes. Solo se mira el ENCABEZADO;

	/// las celdas se leen tal cual.

	/// </summary>

	private static string Normalizar(string s)

	{

		// FormD splits "ó" into "o" plus a combining mark, which the loop then drops.
		string formado = s.Normalize(NormalizationForm.FormD);

		StringBuilder sb = new();

		foreach (char c in formado)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
			{
				sb.Append(char.ToLowerInvariant(c));
			}
		}



		return sb.ToString().Trim();

	}

}
