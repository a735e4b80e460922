using System.Text.Json;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.VisorSat;

namespace DescargaXML.PortalSat;

/// <summary>
/// Funciones puras de la lectura de facturas del visor. Sin navegador, para poder probarlas.
/// </summary>
internal static class AyudasVisorSat
{
    /// <summary>Inicio del visor de autoconsulta.</summary>
    internal const string UrlHub = "https://ptcvisorcfdiingegr.clouda.sat.gob.mx/";
    internal const string UrlHubIndex = "https://ptcvisorcfdiingegr.clouda.sat.gob.mx/Index";
    internal const string UrlFacturas = "https://ptcvisorcfdiingegr.clouda.sat.gob.mx/Home";
    internal const string UrlNominaRaiz = "https://ptscdanvisoret.clouda.sat.gob.mx/";
    internal const string UrlNominaInicio = "https://ptscdanvisoret.clouda.sat.gob.mx/Home/Inicio";

    /// <summary>Cierre del contexto de NÓMINA, dentro de su mismo dominio.</summary>
    internal const string UrlNominaLogOut = UrlNominaRaiz + "Home/LogOut";

    /// <summary>
    /// URL de cierre de sesión conocida, para cuando la respuesta de SessionData no trae una usable.
    /// </summary>
    internal const string UrlLogOutConocida = "https://loginda.siat.sat.gob.mx/nidp/wsfed_visorCFDIcont.jsp"
                                              + "?wa=wsignout1.0&wreply=https%3a%2f%2fptcvisorcfdiingegr.clouda.sat.gob.mx";

    /// <summary>
    /// Pausa mínima para no parecer un robot pulsando botones seguidos.
    /// </summary>
    internal const int PausaEntreConsultasMs = 2000;

    /// <summary>Palabras y expresiones que delatan una acción que este proyecto no usa nunca.</summary>
    private static readonly HashSet<string> Vetadas = new(StringComparer.Ordinal)
    {
        "presentar", "presenta", "enviar", "envia", "firmar", "firma", "pagar", "cancelar", "eliminar",
        "borrar", "guardar", "solicitar", "solicita", "aviso", "avisos", "rectificar", "rectificacion",
        "declarar", "modificar", "crear",
    };

    /// <summary>
    /// Checked as substrings of the normalized text. They catch multi-word actions whose single
    /// words ("aceptar", "declaracion") are not in Vetadas.
    /// </summary>
    private static readonly string[] FrasesVetadas =
    {
        "aceptar declaracion", "guardar declaracion", "presentar declaracion",
    };

    /// <summary>
    /// Subcadenas que en la dirección del enlace MISMO delatan escritura sobre el visor. Se comparan sobre el texto
    /// SIN acentos.
    /// </summary>
    private static readonly string[] SubcadenasVetadas =
    {
        "presentar", "enviar", "firmar", "guardar", "eliminar", "borrar", "cancelar", "solicitar", "rectificar", "pagar",
    };

    /// <summary>Textos de los botones que cierran un modal, por orden de preferencia.</summary>
    private static readonly string[] BotonesModal = { "Aceptar", "Cerrar", "×" };

    /// <summary>Texto sin acentos, en minúsculas, con todo lo que no sea letra o cifra convertido en un espacio.</summary>
    private static string Normalizar(string? texto)
        => Regex.Replace(Regex.Replace(AyudasDeclaraciones.QuitarAcentos(texto), @"[^a-z0-9]+", " ").Trim(), @"\s+", " ");

    /// <summary>
    /// ¿Este botón/enlace nombra una acción de escritura? Se miran las palabras VETADAS del texto, las frases
    /// vetadas y, aparte, las subcadenas vetadas del href y del onclick.
    /// </summary>
    public static bool Vetado(string? texto, string href = "", string onclick = "")
    {
        var normal = Normalizar(texto);
        // Whole words only: "Ver firma" is vetoed, while "confirmado" is not, because it is not a
        // listed word.
        if (normal.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(Vetadas.Contains)) return true;
        if (FrasesVetadas.Any(normal.Contains)) return true;
        // href and onclick rarely contain spaces, so they are matched by substring rather than by
        // word, e.g. "Guardar.aspx" matches "guardar".
        var enlace = AyudasDeclaraciones.QuitarAcentos(href + " " + onclick);
        return SubcadenasVetadas.Any(enlace.Contains);
    }

    /// <summary>
    /// Elige el control que CIERRA el modal: primero por texto, en el orden de <see cref="BotonesModal"/>; si no hay,
    /// un control sin texto o con una «x» que esté dentro de un diálogo. -1 si ninguno.
    /// </summary>
    public static int ElegirControlCierre(IReadOnlyList<(string Texto, bool EnDialogo)> candidatos)
    {
        // The outer loop runs over the preferred texts, so an "Aceptar" later in the list beats an
        // earlier "Cerrar". The match is exact after trimming.
        foreach (var buscado in BotonesModal)
            for (var i = 0; i < candidatos.Count; i++)
                if ((candidatos[i].Texto ?? "").Trim() == buscado) return i;

        for (var i = 0; i < candidatos.Count; i++)
        {
            var texto = (candidatos[i].Texto ?? "").Trim();
            // The untexted or "x" fallback applies only to controls inside a dialog. Similar
            // controls elsewhere on the page are never chosen.
            if (!candidatos[i].EnDialogo) continue;
            if (texto.Length == 0 || texto == "×" || texto is "x" or "X") return i;
        }

        return -1;
    }

    /// <summary>El texto del botón del modal que el bucle debe pulsar: el primero de <see cref="BotonesModal"/>
    /// que esté disponible. <c>null</c> si no hay ninguno.</summary>
    public static string? ElegirBotonModal(IEnumerable<string> textosDeBotones)
    {
        // Null texts become "" and duplicates collapse. Preference still comes from BotonesModal
        // order, not input order.
        var disponibles = textosDeBotones.Select(t => (t ?? "").Trim()).ToHashSet(StringComparer.Ordinal);
        return BotonesModal.FirstOrDefault(disponibles.Contains);
    }

    /// <summary>
    /// Con qué combinaciones consultar: cada ejercicio, en emitidas y en recibidas, con cada tipo no vacío y sin
    /// repetir.
    /// </summary>
    public static IReadOnlyList<CombinacionVisor> CombinacionesFacturas(
        IEnumerable<int> ejercicios, IEnumerable<string> tipos)
    {
        // Types are trimmed before Distinct, so " 3" and "3" count once. Duplicate years are not
        // removed. For example, 2 years × 2 directions × 3 types gives 12 combinations, grouped by
        // year, with issued before received.
        var tip = tipos.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct().ToList();
        var lista = new List<CombinacionVisor>();

        foreach (var e in ejercicios)
            foreach (var s in new[] { SentidoVisor.Emitidas, SentidoVisor.Recibidas })
                foreach (var t in tip)
                    lista.Add(new CombinacionVisor(e, s, t));

        return lista;
    }

    /// <summary>Qué respuesta del visor es, por la ruta de la URL.</summary>
    public static RespuestaVisor Clasificar(string url, string metodo)
    {
        // This guard guarantees the URL is absolute, so the Uri constructor below does not throw.
        if (!EsHostVisor(url)) return RespuestaVisor.Ninguna;

        var ruta = new Uri(url).AbsolutePath;
        // Tests use Contains on the path in this order. The first hit decides.
        if (ruta.Contains("Session/SessionData", StringComparison.OrdinalIgnoreCase)) return RespuestaVisor.SessionData;
        if (ruta.Contains("Bridge/ObtienePeriodos", StringComparison.OrdinalIgnoreCase)) return RespuestaVisor.Periodos;
        if (ruta.Contains("Session/RFCAmpliado", StringComparison.OrdinalIgnoreCase)) return RespuestaVisor.RfcAmpliado;

        return RespuestaVisor.Ninguna;
    }

    /// <summary>
    /// «urlLogOut» de la respuesta a <c>*_sessionData.aspx</c>, sin tocar el resto del documento: solo hace falta
    /// esta propiedad. No debe reventar por una respuesta inesperada: una propiedad ausente o un JSON sin clave
    /// devuelven <c>null</c>.
    /// </summary>
    public static string? UrlLogOutDe(string? jsonSessionData)
    {
        // Blank input returns null without attempting a parse.
        if (string.IsNullOrWhiteSpace(jsonSessionData)) return null;

        try
        {
            using var doc = JsonDocument.Parse(jsonSessionData);
            // The root must be an object and urlLogOut must be a string. A number, null or nested
            // value gives null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("urlLogOut", out var valor)
                && valor.ValueKind == JsonValueKind.String)
            {
                return valor.GetString();
            }
        }
        catch (JsonException)
        {
            // Una respuesta que no es JSON no debe tirar el cierre.
        }

        return null;
    }

    /// <summary>
    /// Destinos del cierre de sesión, en orden: primero el cierre del dominio de NÓMINA si se visitó; después el
    /// de la sesión, con la URL capturada si es del SAT o, si no, la conocida.
    /// </summary>
    public static IReadOnlyList<(string Nombre, string Url)> UrlsCierre(bool visitoNomina, string? urlLogOutCapturada)
    {
        var lista = new List<(string, string)>();
        // The payroll logout, when used, always comes before the session logout.
        if (visitoNomina) lista.Add(("nómina", UrlNominaLogOut));
        // EsUrlDelSat being true implies a non-null value, which justifies the "!". The value is
        // trimmed the same way the check trimmed it.
        lista.Add(("sesión", EsUrlDelSat(urlLogOutCapturada) ? urlLogOutCapturada!.Trim() : UrlLogOutConocida));
        return lista;
    }

    /// <summary>
    /// ¿Es una URL usable como destino de cierre? Se exige https y un host bajo <c>.sat.gob.mx</c>, de modo que
    /// un JSON manipulado no pueda sacarnos del portal.
    /// </summary>
    private static bool EsUrlDelSat(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttps
           && u.Host.EndsWith(".sat.gob.mx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Cuenta como salida limpia del portal el estado con que el servidor respondió al abrir la URL de cierre?
    /// 400 o más es un error del portal y no cierra la sesión. Sin estado, se da por bueno.
    /// </summary>
    public static bool CierreOk(int? estado) => estado is null or < 400;

    /// <summary>
    /// El visor son hosts bajo <c>.sat.gob.mx</c> que llevan "visor" en el nombre. Los de login, y los del grupo
    /// <c>.siat.</c>, no cuentan aunque el nombre lleve "visor".
    /// </summary>
    public static bool EsHostVisor(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Host.EndsWith(".sat.gob.mx", StringComparison.OrdinalIgnoreCase)
           && u.Host.Contains("visor", StringComparison.OrdinalIgnoreCase)
           && !u.Host.StartsWith("login", StringComparison.OrdinalIgnoreCase)
           && !u.Host.Contains(".siat.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// EsHostVisor has already proven the URL parses. The trailing dot limits the match to that
    /// exact first label.
    /// </summary>
    public static bool EsHostNomina(string? url)
        => EsHostVisor(url) && new Uri(url!).Host.StartsWith("ptscdanvisoret.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the host prefix is checked here. There is no .sat.gob.mx or "visor" condition, unlike
    /// EsHostNomina.
    /// </summary>
    public static bool EsHostTrabajador(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Host.StartsWith("ptscdanvisorpf.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Hay que llevar el navegador a Home/Inicio de nómina antes de trabajar el combo y la grilla? Siempre fuera
    /// del dominio de nómina; dentro, solo desde la segunda vuelta y si no se está ya en Home/Inicio.
    /// </summary>
    public static bool DebeIrAInicioNomina(bool primera, string? urlActual)
    {
        // Outside the payroll domain, including null or unparseable URLs, navigation is always
        // required.
        if (!EsHostNomina(urlActual)) return true;
        // EsRuta ignores a trailing slash, so ".../Home/Inicio/" on a later pass needs no
        // navigation.
        return !primera && !EsRuta(urlActual, "/Home/Inicio");
    }

    /// <summary>
    /// ¿La página está entrando sola al dominio de Nómina? Sí si aún no tiene URL, si está en el wsfed del inicio
    /// de sesión o si está en la raíz de Nómina; navegar en ese instante abortaría la cadena.
    /// </summary>
    public static bool EnTransitoHaciaNomina(string? url)
    {
        // A page with no URL yet, or still on about:blank, is treated as mid-redirect.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return true;
        // On the login host, only the wsfed path counts as heading to payroll. Any other login
        // page does not.
        if (DiagnosticoPortal.EsHostDeInicioDeSesion(url))
            return u.AbsolutePath.Contains("wsfed", StringComparison.OrdinalIgnoreCase);
        // Only the bare payroll root counts: "/" trims to empty, while "/Home/Inicio" does not.
        return EsHostNomina(url) && u.AbsolutePath.TrimEnd('/').Length == 0;
    }

    /// <summary>
    /// La primera vez se entra a Nómina por la raíz; las siguientes, por Home/Inicio.
    /// </summary>
    public static string UrlParaEntrarANomina(bool primera) => primera ? UrlNominaRaiz : UrlNominaInicio;

    /// <summary>
    /// Comparison ignores case, the query string and a trailing slash on either side.
    /// </summary>
    public static bool EsRuta(string? url, string ruta)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.AbsolutePath.TrimEnd('/').Equals(ruta.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ejercicios que ofrece el visor, de la respuesta de periodos y, si no hubiera, de las opciones numéricas del
    /// combo del filtro. <c>null</c> si no sale ninguno.
    /// </summary>
    public static IReadOnlyList<int>? EjerciciosOfrecidos(string? jsonPeriodos, IEnumerable<string> opcionesCombo)
    {
        if (!string.IsNullOrWhiteSpace(jsonPeriodos))
        {
            // A non-empty periods response always wins. The combo is only a fallback.
            var desdeAlta = LectorVisorFacturas.Periodos(jsonPeriodos);
            if (desdeAlta.Count > 0) return desdeAlta;
        }

        // Null options become "" and non-numeric entries are dropped. Duplicates go, first-seen
        // order is kept.
        var desdeCombo = opcionesCombo
            .Select(o => (o ?? "").Trim())
            .Select(o => int.TryParse(o, out var n) ? n : (int?)null)
            .Where(n => n.HasValue)
            .Select(n => n!.Value)
            .Distinct()
            .ToList();

        // No years at all gives null rather than an empty list.
        if (desdeCombo.Count == 0) return null;

        return desdeCombo;
    }

    /// <summary>
    /// Los ejercicios pedidos que el visor ofrece, en el orden pedido. Si no se supo qué ofrece
    /// (<c>null</c>), los pedidos tal cual.
    /// </summary>
    public static IReadOnlyList<int> EjerciciosAConsultar(IEnumerable<int> pedidos, IReadOnlyList<int>? ofrecidos)
        => pedidos.Where(e => ofrecidos is null || ofrecidos.Contains(e)).ToList();

    /// <summary>
    /// Aviso nuevo = el contador de avisos del perfil subió respecto de antes de recorrer.
    /// </summary>
    public static bool HayAvisoNuevo(int antes, int ahora) => ahora > antes;

    /// <summary>
    /// No se leyó ninguna factura ni nómina y además hubo fallos.
    /// </summary>
    public static bool NadaLeido(int facturas, int nomina, bool hayFallos) => facturas == 0 && nomina == 0 && hayFallos;

    /// <summary>
    /// Los últimos caracteres del rastro, para «se llegó hasta: …»: lo necesario para poder mandarlo sin todo.
    /// </summary>
    public static string ColaDelRastro(string rastro, int max = 500)
        => rastro.Length <= max ? rastro : "…" + rastro[^(max - 1)..];

    /// <summary>
    /// ¿Una consulta que no devolvió nada cuenta como fallo? Sí, salvo que hubiera un aviso de que no hay facturas:
    /// ese aviso ya es una respuesta.
    /// </summary>
    public static bool SinRespuestaEsFallo(bool huboAvisoSinFacturas) => !huboAvisoSinFacturas;
}
