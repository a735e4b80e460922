using System.Globalization;
using System.Text;

namespace DescargaXML.PortalSat;

/// <summary>
/// Lo puro del recuperador de declaraciones del visor: URLs, reconocimiento del ejercicio y del mes por texto,
/// y filtros de acciones. Separado del navegador para poder probarlo de verdad. Nada de aquí envía, firma ni paga.
/// </summary>
internal static class AyudasDeclaraciones
{
    /// <summary>
    /// Declaration download addresses are built on this root. UrlConsulta repeats the same host
    /// literally, so the two must be changed together.
    /// </summary>
    public const string Raiz = "https://pstcdypisr.clouda.sat.gob.mx/";

    private static readonly string[] Meses =
    {
        "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto",
        "septiembre", "octubre", "noviembre", "diciembre",
    };

    /// <summary>
    /// Acciones que el visor expone y que este proyecto no usa nunca. Comparar sobre el texto SIN acentos
    /// ("Emisión"→"emision"): sin esto "Presentación de la declaración" escaparía al filtro. Con acentos el filtro
    /// falla en silencio —peor que fallar— y puede pulsar algo que presenta datos ante el SAT.
    /// </summary>
    private static readonly string[] Vetados =
    {
        "presentar", "presentacion", "enviar", "firmar", "pagar", "declarar", "generar linea", "guardar", "eliminar", "cancelar",
    };

    /// <summary>"Cálculo" → "calculo"; null o blanco, "".</summary>
    public static string QuitarAcentos(string? texto)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping the
        // marks turns "Declaración" into "declaracion". Null is treated as empty before
        // normalizing.
        var normalizado = (texto ?? "").Normalize(NormalizationForm.FormD);
        foreach (var c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        }

        // Only outer whitespace is trimmed. Inner spaces stay, so multi-word vetoes such as
        // "generar linea" still match.
        return sb.ToString().Trim();
    }

    /// <summary>Pantalla de consulta del tipo de declaración. Consulta, no escritura.</summary>
    public static string UrlConsulta(int tipoDocumento)
        => "https://pstcdypisr.clouda.sat.gob.mx/Consulta/Consulta?tipoDocumento="
           + tipoDocumento.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Construida a mano, sin consultar el visor: tipoDocumento 2 usa RecuperarArchivoPagadas y el resto
    /// RecuperarArchivo.
    /// </summary>
    public static string UrlDescarga(int tipoDocumento, string numeroOperacion, int ejercicio)
    {
        // Only tipoDocumento 2 uses the paid-declarations action. Every other value, including
        // unknown ones, gets RecuperarArchivo.
        var accion = tipoDocumento == 2 ? "RecuperarArchivoPagadas" : "RecuperarArchivo";
        return Raiz + "Consulta/" + accion
               + "?enLinea=0"
               + "&tipoDocumento=" + tipoDocumento.ToString(CultureInfo.InvariantCulture)
               + "&numeroOperacion=" + Uri.EscapeDataString(numeroOperacion)
               + "&ejercicio=" + ejercicio.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching is by host prefix only, so any host starting with the given name counts. A relative
    /// or unparseable URL is always false.
    /// </summary>
    public static bool EsHostDeclaraciones(string url, string host = "pstcdypisr")
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Host.StartsWith(host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tras cerrar sesión el SAT devuelve a loginda. Si alguna URL pasó por un host que empieza por "loginda",
    /// la sesión se perdió y no cuenta como regreso; si no, basta con que alguna sea del portal de declaraciones.
    /// </summary>
    public static bool RegresoAlPortal(IEnumerable<string> urls, string host = "pstcdypisr")
    {
        // The sequence is materialized because it is walked twice below.
        var lista = urls.ToList();
        // A single login host anywhere in the list makes the result false, whatever else appears.
        // An empty list is also false.
        return !lista.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var x)
                               && x.Host.StartsWith("loginda", StringComparison.OrdinalIgnoreCase))
               && lista.Any(u => EsHostDeclaraciones(u, host));
    }

    /// <summary>Nombre de periodo como lo escribe el SAT: "Enero 2026".</summary>
    public static string NombrePeriodo(int ejercicio, int periodo)
    {
        // A period outside 1..12 falls back to its number, e.g. (2026, 13) gives "13 2026".
        // Upper-casing a digit leaves it unchanged.
        var mes = periodo >= 1 && periodo <= 12 ? Meses[periodo - 1] : periodo.ToString(CultureInfo.InvariantCulture);
        return char.ToUpperInvariant(mes[0]) + mes[1..] + " " + ejercicio.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// El combo de ejercicio lista años ("2026"). Se mira tanto el valor como el texto de cada opción.
    /// </summary>
    public static string? ElegirEjercicio(IEnumerable<(string Valor, string Texto)> opciones, int ejercicio)
    {
        var buscado = ejercicio.ToString(CultureInfo.InvariantCulture);
        // The first option whose trimmed value or text equals the year wins. The value is
        // returned, not the text.
        foreach (var (valor, texto) in opciones)
            if (valor.Trim() == buscado || texto.Trim() == buscado) return valor;
        return null;
    }

    /// <summary>
    /// El combo de periodicidad indica con qué frecuencia se presenta cada declaración — Mensual, Bimestral,
    /// Anual —. Se elige la mensual, por texto o por valor ("mensual" o "M").
    /// </summary>
    public static string? ElegirPeriodicidad(IEnumerable<(string Valor, string Texto)> opciones)
    {
        // The text is checked by substring after removing accents. The value is checked by exact
        // match, ignoring case, so "m" also counts.
        foreach (var (valor, texto) in opciones)
            if (QuitarAcentos(texto).Contains("mensual") || valor.Equals("mensual", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("M", StringComparison.OrdinalIgnoreCase))
                return valor;
        return null;
    }

    /// <summary>
    /// Elige el periodo dentro del combo ya acotado a la periodicidad: por el número ("1" o "01") en el valor o en el
    /// texto, o por el nombre del mes en el texto. null si el periodo no es un mes o no hay opción que case.
    /// </summary>
    public static string? ElegirPeriodo(IEnumerable<(string Valor, string Texto)> opciones, int periodo)
    {
        // Out-of-range periods return before Meses is indexed.
        if (periodo < 1 || periodo > 12) return null;
        var numero = periodo.ToString(CultureInfo.InvariantCulture);
        var numero2 = periodo.ToString("00", CultureInfo.InvariantCulture);
        var mes = Meses[periodo - 1];
        foreach (var (valor, texto) in opciones)
        {
            var v = valor.Trim();
            var t = QuitarAcentos(texto);
            // Numbers are compared exactly, so period 1 does not match "11". The month name is a
            // substring, so "Enero 2026" matches period 1.
            if (v == numero || v == numero2 || t == numero || t == numero2 || t.Contains(mes)) return valor;
        }
        return null;
    }

    /// <summary>
    /// ¿La celda dice el periodo pedido? "Enero", "enero", "1" o "01" sí; "11" no. Por texto completo: "1" no debe
    /// casar con el "1" de un "11".
    /// </summary>
    public static bool PeriodoCoincide(string? celda, int periodo)
    {
        if (periodo < 1 || periodo > 12) return false;
        var t = QuitarAcentos(celda);
        // A null, blank or accent-only empty cell never matches.
        if (t.Length == 0) return false;
        return t == Meses[periodo - 1]
               || t == periodo.ToString(CultureInfo.InvariantCulture)
               || t == periodo.ToString("00", CultureInfo.InvariantCulture);
    }

    public static bool TextoProhibido(string? texto)
    {
        var t = QuitarAcentos(texto);
        // Substring test on the unaccented lower-case text. For example, "Generar línea de
        // captura" becomes "generar linea de captura" and is blocked.
        return Vetados.Any(t.Contains);
    }

    /// <summary>
    /// «Buscar» consulta, no escribe. Hay que mirar el texto exacto del botón: un «Contains» sin más dejaría pasar
    /// botones cuyo texto incluye otras acciones.
    /// </summary>
    public static bool EsBotonBuscar(string? texto)
        => QuitarAcentos(texto) == "buscar" && !TextoProhibido(texto);

    /// <summary>Botón que cierra el diálogo sin avanzar: lo primero que miramos cuando salta un modal.</summary>
    public static string? BotonModalAPulsar(string? textoModal, IEnumerable<string> botonesDisponibles)
    {
        var botones = botonesDisponibles.ToList();
        // «Aceptar» solo se pulsa si el texto del modal no trae una acción vetada; si no, se cierra con «Cerrar».
        if (!TextoProhibido(textoModal) && botones.Contains("Aceptar")) return "Aceptar";
        // With neither "Aceptar" allowed nor "Cerrar" present, the caller gets null.
        if (!botones.Contains("Cerrar")) return null;
        return "Cerrar";
    }

    /// <summary>
    /// El modal respondió porque no hay nada que mostrar, y no conviene contarlo como un fallo. La comparación va
    /// sobre el texto SIN acentos; comparar con acentos se pierde en silencio y convierte esto en un fallo.
    /// </summary>
    public static bool EsSinResultados(string? textoModal)
    {
        var t = QuitarAcentos(textoModal);
        // Both phrases are matched after accent removal, so "información" in the modal matches
        // "informacion".
        return t.Contains("no se encontraron resultados") || t.Contains("no hay informacion para esta consulta");
    }
}
