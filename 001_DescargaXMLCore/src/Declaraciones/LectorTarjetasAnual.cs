using System.Text.RegularExpressions;

using System.Globalization;

using System.Net;



namespace DescargaXML.Core.Declaraciones;



/// <summary>

/// Una operacion de la consulta anual con el documento que ofrece su boton de descarga.

/// </summary>

public sealed record TarjetaAnual(

    string NumeroOperacion,

    int TipoDocumento,

    string UriBlob,

    string TipoDeclaracion,

    string? TipoComplementaria,

    string? LineaCaptura,

    DateTime FechaPresentacion,

    string PeriodoTexto);



/// <summary>

/// Lee la consulta anual: una tarjeta por operacion, cada tarjeta con su boton de descarga.

///

/// Estructura HTML esperada:

///   &lt;div class="panel panel-default"&gt;

///     ... &lt;label class="control-label"&gt;Tipo de Decl. Anual:&lt;/label&gt;

///          &lt;div class="form-control"&gt;DECLARACION ORDINARIA&lt;/div&gt;

///     ... No. de Operación ...   ... Línea de Captura ...   ... Fecha de Presentación ...

///   &lt;a onclick="generaArchivo(anio, tipo, '.../file.pdf?...')"&gt;

///

/// generaArchivo lleva tres parametros: (año, tipo, uri).

/// </summary>

public static class LectorTarjetasAnual
{
	/// <summary>
	/// A label counts only when a div follows it with nothing but whitespace in between.
	/// </summary>
	private static readonly Regex Etiqueta = new(@"<label\b[^>]*>(.*?)</label>\s*<div\b[^>]*>(.*?)</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	/// <summary>
	/// Groups are year, document type and URI; the URI must be single-quoted, and the year is not
	/// used.
	/// </summary>
	private static readonly Regex GeneraPdf = new(@"generaArchivo\((\d+),\s*(\d+),\s*'([^']+)'\)", RegexOptions.IgnoreCase);

	private static readonly Regex Etiquetas = new(@"<[^>]+>", RegexOptions.Singleline);

	private static readonly Regex Estilo = new(@"<style\b.*?</style>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Script = new(@"<script\b.*?</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private static readonly Regex Operacion = new(@"^\d{8,}$");



	public static IReadOnlyList<TarjetaAnual> Leer(string html)
	{
		List<TarjetaAnual> tarjetas = [];

		if (string.IsNullOrEmpty(html))
		{
			return tarjetas;
		}



		// Parte por cada "panel panel-default" y se queda con los que tienen operacion y boton:

		// los paneles sin operacion valida quedan fuera.

		string[] paneles = html.Split("panel panel-default");



		// Skip(1) drops the text before the first panel; each piece runs up to the next panel.
		foreach (string panel in paneles.Skip(1))
		{
			Dictionary<string, string> campos = new();



			foreach (Match campo in Etiqueta.Matches(panel))
			{
				// The trailing colon is dropped, so "Tipo de Decl. Anual:" is stored as "Tipo de
				// Decl. Anual". Keys are matched exactly, accents included.
				string nombre = Texto(campo.Groups[1].Value).TrimEnd(':').Trim();
				// If a label repeats within a panel, its first value is kept.
				campos.TryAdd(nombre, Texto(campo.Groups[2].Value));
			}



			string numero = Campo("No. de Operación");

			if (!Operacion.IsMatch(numero))
			{
				continue;
			}



			if (!DateTime.TryParseExact(Campo("Fecha de Presentación"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
			{
				continue;
			}



			// Spaces are removed from the payment line, so "1234 5678" becomes "12345678".
			string linea = Campo("Línea de Captura").Replace(" ", "");



			// Each download button gives its own card. A panel with no button adds nothing, and
			// two buttons give two cards with the same operation.
			foreach (Match boton in GeneraPdf.Matches(panel))
			{
				tarjetas.Add(new TarjetaAnual(

					numero,

					int.Parse(boton.Groups[2].Value, CultureInfo.InvariantCulture),

					boton.Groups[3].Value,

					Campo("Tipo de Decl. Anual"),

					Vacio(Campo("Tipo de Complementaria")),

					Vacio(linea),

					fecha,

					Campo("Período")));

			}



			// A label that is missing reads as an empty string.
			string Campo(string nombre) => campos.TryGetValue(nombre, out string? v) ? v : "";

		}



		return tarjetas;

	}



	/// <summary>

	/// Extrae el texto visible de la respuesta del portal, sin estilos ni scripts.

	/// Devuelve null si no queda texto y lo recorta a 200 caracteres.

	/// </summary>

	public static string? MensajeDeRespuesta(string? html)
	{
		if (string.IsNullOrWhiteSpace(html))
		{
			return null;
		}



		// Styles and scripts go first so their code is not returned as text; the space keeps the
		// words around them apart.
		string limpio = Texto(Script.Replace(Estilo.Replace(html, " "), " "));

		if (limpio.Length == 0)
		{
			return null;
		}



		return limpio.Length <= 200 ? limpio : limpio[..200];

	}



	/// <summary>Lo que se persiste como operacion: el tipo de declaracion se conserva completo.</summary>

	public static FilaConsultaDeclaracion ComoFila(TarjetaAnual t) => new(

        t.NumeroOperacion,

        t.TipoDeclaracion,

        t.TipoComplementaria,

        t.LineaCaptura,

        t.FechaPresentacion,

        "Del Ejercicio",

        t.PeriodoTexto);



	private static string? Vacio(string s) => s.Length == 0 ? null : s;



	private static string Texto(string fragmento) =>

		Regex.Replace(WebUtility.HtmlDecode(Etiquetas.Replace(fragmento, "")), @"\s+", " ").Trim();

}
