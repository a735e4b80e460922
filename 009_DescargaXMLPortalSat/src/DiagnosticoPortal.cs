using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.PortalSat;

/// <summary>
/// Registro de lo que ve el navegador en el punto en que falla el intento, sin contenido tributario.
///
/// Anota las URL de las páginas abiertas y si aparecen el botón y los campos de la e.firma en alguno
/// de sus marcos. Si hay carpeta, guarda también una captura y una copia del HTML de cada página.
/// En las URL sólo quedan visibles los valores de los parámetros <c>id</c> y <c>option</c>. La
/// contraseña se borra de la copia que se guarda, los campos ocultos quedan sin valor y el cuerpo de
/// las páginas de inicio de sesión no se guarda.
/// </summary>
internal static class DiagnosticoPortal
{
    // Acotado por edad y por número.
    public static readonly TimeSpan MaxEdad = TimeSpan.FromDays(30);
    public const int MaxArchivos = 300;

    /// <summary>
    /// This caps the whole capture. `TopeLectura` caps each single read inside it.
    /// </summary>
    private static readonly TimeSpan Tope = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan TopeLectura = TimeSpan.FromSeconds(5);

    // Campos del e.firma: el del certificado y el envío del formulario.
    private static readonly string[] SelectoresCampos =
    [
        "#fileCertificate",
        "#submit",
    ];

    // Lo leído del navegador; los indicadores sólo pasan de "no" a "sí".
    internal sealed class Resumen
    {
        public bool BotonEfirma;
        public bool CamposEfirma;
        public int Paginas;
        public int Marcos;
        public string ReadyState = "?";
        public readonly List<string> Urls = [];
    }

    /// <summary>
    /// Deja la ruta de la URL y sustituye los valores de los parámetros por "…", salvo los de
    /// <c>id</c> y <c>option</c>.
    /// </summary>
    public static string EnmascararUrl(string? url)
    {
        // A null from `Seguro` also ends up here. The message shows the resulting empty string as
        // "(vacía)".
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return "(url no válida)";
        string ruta = uri.GetLeftPart(UriPartial.Path);
        string consulta = uri.Query.TrimStart('?');
        if (consulta.Length == 0) return ruta;
        List<string> partes = [];
        foreach (string par in consulta.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int igual = par.IndexOf('=');
            string nombre = igual < 0 ? par : par[..igual];
            string valor = igual < 0 ? "" : par[(igual + 1)..];
            bool visible = nombre.Equals("id", StringComparison.OrdinalIgnoreCase) || nombre.Equals("option", StringComparison.OrdinalIgnoreCase);
            partes.Add(visible ? nombre + "=" + valor : nombre + "=…");
        }
        return ruta + "?" + string.Join("&", partes);
    }

    /// <summary>Si la URL es de un host de inicio de sesión.</summary>
    public static bool EsHostDeInicioDeSesion(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
           && (uri.Host.StartsWith("login", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains(".siat.", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Deja un <c>&lt;input type="hidden"&gt;</c> sin su valor. El resto del formulario (botones, otros campos) queda tal cual.
    /// </summary>
    private static readonly Regex InputOculto = new(@"<input\b[^>]*\btype\s*=\s*[""']?hidden[""']?[^>]*>",
                                                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Matches double-quoted, single-quoted and unquoted values. It is only applied inside hidden
    /// inputs.
    /// </summary>
    private static readonly Regex ValorAtributo = new(@"\bvalue\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase);
    public static string SanearHtml(string html) => InputOculto.Replace(html, m => ValorAtributo.Replace(m.Value, "value=\"\""));

    /// <summary>
    /// Separa lo que el volcado debe borrar: antigüedad por encima del tope o más allá del número
    /// máximo (los más recientes primero).
    /// </summary>
    public static IReadOnlyList<string> SeleccionarBorrables(IEnumerable<(string Ruta, DateTime Fecha)> archivos, DateTime ahoraUtc)
    {
        // Newest first, with ties broken by ordinal path, so the same set always yields the same
        // files to delete. For example, 305 files all under 30 days old lose the 5 oldest.
        List<(string Ruta, DateTime Fecha)> recientes = archivos.OrderByDescending(a => a.Fecha).ThenBy(a => a.Ruta, StringComparer.Ordinal).ToList();
        List<string> sobre = [];
        int conservados = 0;
        foreach ((string ruta, DateTime fecha) in recientes)
            if (ahoraUtc - fecha > MaxEdad || conservados >= MaxArchivos) sobre.Add(ruta);
            else conservados++;
        return sobre;
    }

    /// <summary>
    /// El mensaje que acompaña al error del portal. Sólo cita el prefijo del volcado cuando ese volcado
    /// se ha guardado: citar un archivo que no existe deja a quien lee el pase buscándolo.
    /// </summary>
    public static string ComponerMensaje(Resumen r, string? prefijoArchivo)
    {
        StringBuilder b = new("(diagnóstico: ");
        b.Append("botón e.firma ").Append(r.BotonEfirma ? "sí" : "no");
        b.Append(", campos e.firma ").Append(r.CamposEfirma ? "sí" : "no");
        b.Append(", readyState ").Append(r.ReadyState);
        b.Append(", ").Append(r.Paginas.ToString(CultureInfo.InvariantCulture)).Append(r.Paginas == 1 ? " página/" : " páginas/")
         .Append(r.Marcos.ToString(CultureInfo.InvariantCulture)).Append(r.Marcos == 1 ? " marco" : " marcos");
        if (r.Urls.Count > 0) b.Append(", páginas: ").Append(string.Join(" | ", r.Urls.Select(u => u.Length == 0 ? "(vacía)" : u)));
        if (!string.IsNullOrEmpty(prefijoArchivo)) b.Append(", archivo ").Append(prefijoArchivo);
        return b.Append(')').ToString();
    }

    // Con el número de intento cuando hay contexto de intento.
    public static string Prefijo(string documento, DateTime ahoraUtc)
    {
        // Resolution is one second. Two captures of the same document in the same second without
        // attempt context share a prefix and overwrite each other's files.
        string marca = $"{ahoraUtc:yyyyMMdd_HHmmss}";
        DiagnosticoIntento.ContextoIntento? contexto = DiagnosticoIntento.Actual;
        return contexto is null ? $"{documento}_{marca}" : $"{documento}_i{contexto.IntentoId}_{marca}";
    }

    /// <summary>
    /// Si hay un paso fallido y un contexto de navegador que capturar.
    /// </summary>
    public static bool DebeCapturar(int? pasoFallido, bool hayContexto)
        => pasoFallido is > 0 && hayContexto;

    /// <summary>
    /// Captura la plataforma tal y como está y devuelve el mensaje de diagnóstico. Nunca lanza: la
    /// captura no debe cambiar el sentido de un error ya conocido y la espera está topada por si algún
    /// marco no responde.
    /// </summary>
    public static async Task<string> CapturarAsync(IBrowserContext contexto, string prefijo, string? password, string? carpeta)
    {
        Resumen resumen = new();
        bool guardado = false;
        try
        {
            using CancellationTokenSource cts = new(Tope);
            // Only the wait is cut at 20 s; the read keeps going in the background. On timeout
            // `guardado` stays false, so the message drops the prefix even if files were already
            // written, and `resumen` keeps whatever was read up to that point.
            try { guardado = await LeerAsync(contexto, prefijo, password, carpeta, resumen).WaitAsync(cts.Token); }
            catch (OperationCanceledException) { }
        }
        catch
        {
            // La captura no debe convertirse en un segundo fallo sobre el intento ya rechazado.
        }
        return ComponerMensaje(resumen, guardado ? prefijo : null);
    }

    /// <returns>Si ha quedado algún archivo guardado en disco.</returns>
    private static async Task<bool> LeerAsync(IBrowserContext contexto, string prefijo, string? password, string? carpeta,
                                              Resumen r)
    {
        // The page list is copied once, so pages opened or closed during the capture don't change
        // the loop.
        List<IPage> paginas = contexto.Pages.ToList();
        r.Paginas = paginas.Count;
        // URLs are gathered before any await, so the message lists them even if the loop below
        // runs out of time.
        foreach (IPage p in paginas) r.Urls.Add(DiagnosticoPortal.EnmascararUrl(Seguro(() => p.Url)));

        bool guardarArchivos = !string.IsNullOrWhiteSpace(carpeta);
        if (guardarArchivos)
            try { Directory.CreateDirectory(carpeta!); } catch { guardarArchivos = false; }
        bool algunArchivo = false;

        int n = 0;
        bool primera = true;
        foreach (IPage pagina in paginas)
        {
            n++;
            string url = DiagnosticoPortal.EnmascararUrl(Seguro(() => pagina.Url));
            string titulo = "";
            string ready = "?";
            try { titulo = await pagina.TitleAsync().WaitAsync(TopeLectura); } catch { }
            try { ready = await pagina.EvaluateAsync<string?>("document.readyState").WaitAsync(TopeLectura) ?? "?"; } catch { }
            // Only the first page's readyState goes into the summary.
            if (primera) { r.ReadyState = ready; primera = false; }

            List<IFrame> marcos;
            try { marcos = pagina.Frames.ToList(); } catch { marcos = []; }
            r.Marcos += marcos.Count;
            foreach (IFrame marco in marcos)
            {
                // Once a flag is set, later frames skip that lookup, which saves up to 5 s per
                // selector.
                if (!r.BotonEfirma && await ExisteAsync(marco, AyudasPortal.SelectoresBotonEfirma)) r.BotonEfirma = true;
                if (!r.CamposEfirma && await ExisteAsync(marco, SelectoresCampos)) r.CamposEfirma = true;
            }

            if (!guardarArchivos) continue;
            string baseRuta = Path.Combine(carpeta!, $"{prefijo}_p{n}");

            try
            {
                await pagina.ScreenshotAsync(new PageScreenshotOptions { Path = baseRuta + ".png", FullPage = false, Timeout = 10000 });
                algunArchivo = true;
            }
            catch { /* sin permiso de escritura o página cerrada a mitad: el texto de la bitácora basta */ }

            // Cabecera de una línea de comentario con lo ya obtenido: si el DOM no se puede leer, el
            // archivo no queda vacío y el motivo queda registrado.
            string cabecera = $"<!-- url: {url} | título: {titulo.Replace("--", "- -")} | readyState: {ready} -->\n";
            string html;
            // The check runs on the unmasked URL. Login pages get a placeholder instead of their
            // DOM.
            if (DiagnosticoPortal.EsHostDeInicioDeSesion(Seguro(() => pagina.Url)))
                html = "<!-- cuerpo omitido: página de inicio de sesión -->";
            else
            {
                try { html = DiagnosticoPortal.SanearHtml(await pagina.ContentAsync().WaitAsync(TopeLectura)); }
                catch (Exception c) { html = $"<!-- contenido no disponible: {c.GetType().Name}: {c.Message.Split('\n')[0].Replace("--", "- -")} -->"; }
            }
            try
            {
                await File.WriteAllTextAsync(baseRuta + ".html", ClientePortalSat.Sanear(cabecera + html, password), Encoding.UTF8);
                algunArchivo = true;
            }
            catch { }
        }
        // Pruning runs after this capture's files are written, so they count toward the limit.
        if (guardarArchivos) Depurar(carpeta!);
        return algunArchivo;
    }

    private static async Task<bool> ExisteAsync(IFrame marco, IEnumerable<string> selectores)
    {
        foreach (string s in selectores)
        {
            // Each lookup is capped at `TopeLectura`. An error or timeout counts as not found.
            try { if (await marco.Locator(s).CountAsync().WaitAsync(TopeLectura) > 0) return true; } catch { }
        }
        return false;
    }

    private static string? Seguro(Func<string> f) { try { return f(); } catch { return null; } }

    private static void Depurar(string carpeta)
    {
        try
        {
            DirectoryInfo dir = new(carpeta);
            // Sólo sobre los .png y .html: la carpeta puede contener otros.
            var archivos = dir.EnumerateFiles()
                              .Where(f => f.Extension is ".png" or ".html")
                              .Select(f => (Ruta: f.FullName, Fecha: f.LastWriteTimeUtc));
            foreach (string ruta in SeleccionarBorrables(archivos, DateTime.UtcNow))
                try { File.Delete(ruta); } catch { }
        }
        catch { }
    }
}
