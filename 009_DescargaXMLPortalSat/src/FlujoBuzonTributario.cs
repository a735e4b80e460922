using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DescargaXML.Core;
using DescargaXML.Core.BuzonTributario;

namespace DescargaXML.PortalSat;

/// <summary>
/// Flujo del Buzón Tributario: lee el árbol «Mis notificaciones» (Pendientes / Notificados) y
/// «Mis comunicados». Lo que falle devuelve, junto lo que alcanzó a leerse.
/// </summary>
public static partial class FlujoBuzonTributario
{
    /// <summary>Filas por página que usa la tabla de Notificados en el portal.</summary>
    public const int FilasPorPaginaPorDefecto = 10;

    /// <summary>El PDF no llegó dentro de la espera.</summary>
    internal static readonly string MotivoSinPdf = $"el PDF no llegó en {EsperaPdfMs / 1_000} s";

    /// <summary>El portal no puso la opción al abrir el menú «Ver».</summary>
    internal const string MotivoSinOpcionVer = "el portal no mostró la opción Ver";

    /// <summary>No se halló el renglón de la tabla de Notificados.</summary>
    internal const string MotivoSinRenglon = "no se encontró el renglón en la tabla de Notificados";

    /// <summary>El portal respondió el PDF con error.</summary>
    internal const string MotivoErrorPdf = "el portal dio error al pedir el PDF";

    /// <summary>
    /// Tiempo que se reserva al final del tope total: pasado <c>inicio + tope − MargenPdfs</c>
    /// ya no se pide otro PDF.
    /// </summary>
    internal static readonly TimeSpan MargenPdfs = TimeSpan.FromSeconds(150);

    private const string UrlEntrada =
        "https://wwwmat.sat.gob.mx/app/seg/faces/pages/lanzador.jsf?url=/buzon&tipoLogeo=c&target=principal";

    private const string UrlNotificaciones =
        "https://wwwmat.sat.gob.mx/iniciar-expediente/mis-notificaciones/";

    private const string UrlComunicados =
        "https://wwwmat.sat.gob.mx/iniciar-expediente/mis-comunicados/";

    /// <summary>
    /// At 10 rows per page, 20 pages cover at most 200 notices.
    /// </summary>
    private const int MaxPaginas = 20;
    /// <summary>
    /// MotivoSinPdf divides this by 1,000, so its text says 20 s.
    /// </summary>
    private const int EsperaPdfMs = 20_000;
    private const int EsperaMarcoMs = 60_000;
    private const int TopeClicMs = 10_000;

    /*
     * Opciones del menú «Ver», tal como las pone el portal.
     *
     * Son lo único que este código puede pulsar dentro de ese menú; la comparación es
     * literal, no por prefijo (ver PulsarAsync).
     */
    private static readonly (DocumentosBuzon Documento, string Etiqueta)[] OpcionesVer =
    [
        (DocumentosBuzon.Aviso, "Aviso de notificación"),
        (DocumentosBuzon.Acto, "Acto administrativo"),
        (DocumentosBuzon.Acuse, "Acuse de notificación"),
    ];

    /// <summary>
    /// Lo que hay que pedir de un renglón: los documentos que aún no están guardados. Un
    /// renglón anterior a la fecha de la consulta no pide nada.
    /// </summary>
    public static DocumentosBuzon PorPedir(RenglonBuzon renglon, ConsultaBuzon consulta)
    {
        // A row without a readable date is never skipped by this filter. Only a dated row before
        // Desde is skipped.
        if (renglon.Fecha is { } fecha && fecha < consulta.Desde)
            return DocumentosBuzon.Ninguno;

        const DocumentosBuzon utiles =
            DocumentosBuzon.Aviso | DocumentosBuzon.Acto | DocumentosBuzon.Acuse;
        if (!consulta.YaGuardados.TryGetValue(renglon.Folio, out var guardados))
            guardados = DocumentosBuzon.Ninguno;

        // Flags outside the three documents are masked off. Example: if the saved flags are the
        // notice and the act, only the receipt is asked for. A folio that is not in YaGuardados
        // asks for all three.
        return utiles & ~guardados;
    }

    /// <summary>Fecha DD/MM/AAAA de lo leído de la tabla; nulo si no corresponde.</summary>
    public static DateOnly? LeerFecha(string? texto) =>
        string.IsNullOrWhiteSpace(texto)
            || !DateOnly.TryParseExact(texto.Trim(), "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? null
            : fecha;

    /*
     * Veto por palabra completa.
     *
     * El texto se pasa a minúsculas sin acentos y se parte por cualquier caracter que no
     * sea letra o dígito. Cada palabra se compara:
     *
     *   • de forma exacta contra PalabrasVetadas;
     *   • por prefijo contra RaicesVetadas.
     *
     * No se busca por subcadena: con ella, textos inocentes del módulo darían falso
     * positivo y el menú «Ver» no se podría pulsar.
     */
    public static bool TextoProhibido(string? texto)
    {
        // Null or blank text never vetoes.
        if (string.IsNullOrWhiteSpace(texto)) return false;

        // Example: "Firmar acuse" splits into "firmar" and "acuse", and "firmar" starts with the
        // root "firm", so the text is vetoed. "Aviso de notificación" becomes "aviso", "de" and
        // "notificacion", and none of them matches, so the «Ver» options stay clickable.
        foreach (var palabra in Regex.Split(SinAcentos(texto), "[^a-z0-9]+"))
        {
            // A leading separator produces an empty first piece, and it is skipped.
            if (palabra.Length == 0) continue;
            if (PalabrasVetadas.Contains(palabra)) return true;
            if (RaicesVetadas.Any(r => palabra.StartsWith(r, StringComparison.Ordinal))) return true;
        }

        return false;
    }

    /// <summary>Página del paginador (1-based) en que cae el renglón con ese índice.</summary>
    public static int PaginaDeRenglon(int ri, int filasPorPagina)
    {
        // A zero or negative page size falls back to 10, so the division never fails.
        if (filasPorPagina <= 0) filasPorPagina = FilasPorPaginaPorDefecto;
        // Pages are 1-based and a negative index counts as 0. Example: with 10 rows per page, ri
        // 0–9 is page 1 and ri 23 is page 3.
        return Math.Max(0, ri) / filasPorPagina + 1;
    }

    /// <summary>Indica si el cuerpo empieza con la firma «%PDF-».</summary>
    public static bool EmpiezaConPdf(byte[]? cuerpo) =>
        cuerpo is { Length: >= 5 }
        && cuerpo[0] == (byte)'%' && cuerpo[1] == (byte)'P' && cuerpo[2] == (byte)'D'
        && cuerpo[3] == (byte)'F' && cuerpo[4] == (byte)'-';

    /// <summary>Número de «Pendientes (n)» del árbol; nulo si el texto no lo trae.</summary>
    public static int? LeerPendientes(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;

        // The pattern is anchored at the start and ignores case. Example: "Pendientes (12)" gives
        // 12. A number too large for int gives null.
        var coincidencia = Regex.Match(texto, @"^\s*Pendientes\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
        if (!coincidencia.Success || !int.TryParse(coincidencia.Groups[1].Value, out var pendientes))
            return null;

        return pendientes;
    }

    /// <summary>Lo que hay que marcar del paginador para pasar de la página actual a la destino.</summary>
    public static (bool SaltarAlPrimero, int ClicsSiguiente) ClicsPaginador(int paginaActual, int paginaDestino)
    {
        // Example: going from page 2 to page 5 gives (false, 3). From 4 to 2 gives (true, 1): jump
        // to page 1, then press «next» once. Staying on the same page gives (false, 0).
        if (paginaDestino >= paginaActual)
            return (false, paginaDestino - paginaActual);

        // Hacia atrás: se vuelve a la primera página y se avanza desde ahí.
        return (true, paginaDestino - 1);
    }

    /// <summary>
    /// The PDF list is copied, and PasoFallido and Mensaje are always null here.
    /// </summary>
    private static ResultadoBuzon Armar(
        Acumulado a, string? falloNotificaciones, string? falloComunicados) =>
        new(a.Pendientes, a.PorAbrir, a.Notificados, a.Pdfs.ToList(),
            a.HtmlComunicados, a.PidioFirmarEn, falloNotificaciones, falloComunicados,
            PasoFallido: null,
            Mensaje: null);

    internal static string? UnirFallos(string? a, string? b)
    {
        // Either side may be blank. Both blank gives null. Otherwise the parts are joined with ";
        // ".
        if (!string.IsNullOrWhiteSpace(a))
            return string.IsNullOrWhiteSpace(b) ? a : a + "; " + b;
        return string.IsNullOrWhiteSpace(b) ? null : b;
    }

    /// <summary>Momento en que hay que dejar de pedir PDF.</summary>
    internal static DateTime LimitePdfs(DateTime inicioUtc, TimeSpan topeTotal) =>
        inicioUtc + topeTotal - MargenPdfs;

    /// <summary>Indica si hay margen para pedir otro PDF antes del límite.</summary>
    internal static bool HayTiempoParaPdfs(DateTime ahoraUtc, DateTime? limiteUtc) =>
        limiteUtc is not { } limite || ahoraUtc < limite;

    internal static async Task<ResultadoBuzon> EjecutarAsync(
        Microsoft.Playwright.IBrowserContext contexto,
        Microsoft.Playwright.IPage pagina,
        ConsultaBuzon consulta,
        string password,
        CapturaPdfBuzon captura,
        Func<Task> iniciarSesion,
        Action<int> fijarPaso,
        int esperaMs,
        CancellationToken ct,
        Func<string, Task<string>>? diagnostico = null,
        DateTime? limitePdfsUtc = null)
    {
        fijarPaso(1);
        var falloEntrada = await FlujoDeclaraciones.CargarEntradaAsync(contexto, pagina, UrlEntrada, ct);
        if (falloEntrada is not null)
            return ResultadoBuzon.Fallo(1, ClientePortalSat.SanearYRecortar(falloEntrada, password));

        await iniciarSesion();
        fijarPaso(4);

        // The page that comes back may be a different tab from the one passed in, so the page used
        // from here on is the one returned.
        var vistaPrevia = await EsperarRegresoAsync(contexto, esperaMs, ct);
        if (vistaPrevia is null)
        {
            var textos = await ClientePortalSat.TextosDeErrorAsync(contexto);
            var causa = $"No se regresó al Buzón Tributario en {esperaMs / 1_000} s (¿e.firma rechazada?).";
            if (textos.Length > 0) causa += " Mensaje del SAT: " + textos;
            var falloLogin = ClientePortalSat.SanearYRecortar(causa, password);

            var diagLogin = await DiagAsync(diagnostico, "login");
            return ResultadoBuzon.Fallo(4, AyudasContabilidad.ConDiagnostico(falloLogin, diagLogin));
        }

        pagina = vistaPrevia;

        // La red puede no quedar inactiva nunca: se espera con tope y se sigue igual.
        try
        {
            // WaitAsync(ct) lets cancellation cut the wait short. Cancellation is not caught and
            // ends the run.
            await pagina.WaitForLoadStateAsync(Microsoft.Playwright.LoadState.NetworkIdle,
                new Microsoft.Playwright.PageWaitForLoadStateOptions { Timeout = EsperaMarcoMs }).WaitAsync(ct);
        }
        catch (Exception ex) when (ex is TimeoutException or Microsoft.Playwright.PlaywrightException) { }

        // A fixed pause of 5 s runs after the load wait, and it can also be cancelled.
        await Task.Delay(5_000, ct);

        var acum = new Acumulado();
        var cx = new Ctx(contexto, pagina, acum, ct);

        // Si el portal ya pide firmar al llegar, no se sigue.
        if (await PidioFirmarAsync(contexto))
        {
            // Stopping here returns nothing read, with only the step where the signature was
            // requested.
            acum.PidioFirmarEn = DescargaXML.Core.BuzonTributario.PasoBuzon.Entrada;
            return Armar(acum, falloNotificaciones: null, falloComunicados: null);
        }

        fijarPaso(2);
        var fallo = await ParteAsync(cx, password, diagnostico, "notificaciones",
            DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones,
            () => LeerNotificacionesAsync(cx, esperaMs));
        var falloNotificaciones = fallo;

        // Once a signature request is recorded, no later part runs.
        if (acum.PidioFirmarEn is not null)
            return Armar(acum, falloNotificaciones, falloComunicados: null);

        fijarPaso(3);
        fallo = await ParteAsync(cx, password, diagnostico, "comunicados",
            DescargaXML.Core.BuzonTributario.PasoBuzon.Comunicados,
            () => LeerComunicadosAsync(cx, esperaMs));
        var falloComunicados = fallo;
        if (acum.PidioFirmarEn is not null)
            return Armar(acum, falloNotificaciones, falloComunicados);

        // Los PDF se piden al final, solo si algún renglón de Notificados los necesita.
        var filas = acum.FilasLeidas;
        // The PDF pass runs only when rows were read and at least one of them still lacks a
        // document.
        if (filas is [_, ..] && filas.Any(f => PorPedir(f.Renglon, consulta) != DocumentosBuzon.Ninguno))
        {
            // Step 2 is set again because the PDFs come from the same notifications tree.
            fijarPaso(2);
            var falloPdf = await ParteAsync(cx, password, diagnostico, "pdf",
                DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones,
                () => BajarPdfsAsync(cx, filas, consulta, captura, esperaMs, limitePdfsUtc));
            if (falloPdf is not null)
                falloPdf = "PDF: " + falloPdf;
            falloNotificaciones = UnirFallos(falloNotificaciones, falloPdf);
        }

        // The time-budget notice is joined last, after any failure text.
        falloNotificaciones = UnirFallos(falloNotificaciones, acum.AvisoPdfs);

        return Armar(acum, falloNotificaciones, falloComunicados);
    }

    /// <summary>
    /// Each part's exception becomes failure text instead of ending the run. A signature request
    /// seen at that moment is recorded, and no failure is reported.
    /// </summary>
    private static async Task<string?> ParteAsync(
        Ctx cx, string password, Func<string, Task<string>>? diagnostico,
        string nombre, DescargaXML.Core.BuzonTributario.PasoBuzon paso, Func<Task> parte)
    {
        try
        {
            await parte();
            return null;
        }
        catch (OperationCanceledException) when (cx.Ct.IsCancellationRequested)
        {
            return "Tiempo agotado.";
        }
        catch (Exception ex)
        {
            var firmo = await FirmaTolerantAsync(cx, paso);
            if (firmo) return null;

            // Only the first line of the message is kept, prefixed with the exception type name.
            var causa = ex.GetType().Name + ": " + ex.Message.Split('\n')[0].Trim();
            var lectura = ClientePortalSat.SanearYRecortar(causa, password);
            var diag = await DiagAsync(diagnostico, nombre);
            return AyudasContabilidad.ConDiagnostico(lectura, diag);
        }
    }

    private static async Task<string> DiagAsync(Func<string, Task<string>>? diagnostico, string parte)
    {
        if (diagnostico is null) return "";
        // A failing diagnostic callback yields an empty string, so it never replaces the original
        // failure.
        try { return await diagnostico(parte); }
        catch { return ""; }
    }

    /// <summary>La vista previa sigue en sat.gob.mx; el login, en una sede login*.</summary>
    private static async Task<Microsoft.Playwright.IPage?> EsperarRegresoAsync(
        Microsoft.Playwright.IBrowserContext contexto, int esperaMs, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();

            // Se espera una página con contenido, fuera de login, de la página pública y
            // del cierre de sesión.
            foreach (var p in contexto.Pages.ToList())
            {
                // Pages that are closed, not on a sat.gob.mx host, on a login host, public, or
                // logging out are skipped, because none of them is the mailbox after login.
                if (p.IsClosed || !Uri.TryCreate(p.Url, UriKind.Absolute, out var destino)) continue;
                if (!destino.Host.EndsWith("sat.gob.mx", StringComparison.OrdinalIgnoreCase)) continue;
                if (destino.Host.StartsWith("login", StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Url.Contains("/portal/public/", StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Url.Contains("cerrarSesion", StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Url.Contains("logout", StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    // A page that still shows the certificate field is still the login form.
                    if (await p.Locator("#fileCertificate").CountAsync() > 0)
                        continue;

                    var listo = await p.EvaluateAsync<bool>(
                        "() => document.readyState !== 'loading' && document.body.innerText.trim().length > 0");
                    if (!listo)
                        continue;

                    return p;
                }
                catch (Microsoft.Playwright.PlaywrightException)
                {
                    // La página se movió mientras se revisaba.
                }
            }

            // All open pages are checked again every 500 ms until esperaMs runs out. Then null is
            // returned.
            await Task.Delay(500, ct);
        }
        return null;
    }

    /// <summary>
    /// Hay un diálogo de firma, un campo de archivo o un campo de contraseña a la vista en
    /// cualquier marco.
    /// </summary>
    internal static async Task<bool> PidioFirmarAsync(Microsoft.Playwright.IBrowserContext contexto)
    {
        // Each check has its own try, so a frame that detaches skips only that check. Any visible
        // file or password input counts, even one unrelated to signing.
        foreach (var p in contexto.Pages.ToList())
        {
            if (p.IsClosed) continue;

            foreach (var marco in p.Frames.ToList())
            {
                try
                {
                    // Matches any element whose id ends in dialogFirmado, in every frame.
                    var diales = await marco.Locator("[id$=\"dialogFirmado\"]").AllAsync();
                    foreach (var dial in diales)
                        if (await dial.IsVisibleAsync()) return true;
                }
                catch (Microsoft.Playwright.PlaywrightException) { }

                try
                {
                    if (await marco.Locator("input[type=file]:visible").CountAsync() > 0) return true;
                }
                catch (Microsoft.Playwright.PlaywrightException) { }

                try
                {
                    if (await marco.Locator("input[type=password]:visible").CountAsync() > 0) return true;
                }
                catch (Microsoft.Playwright.PlaywrightException) { }
            }
        }
        return false;
    }

    /// <summary>
    /// El único punto por el que este módulo pulsa algo. Lee el texto del elemento y aborta
    /// *antes* del clic si contiene una palabra vetada, si no es exactamente una de
    /// <paramref name="etiquetasPermitidas"/> o si no empieza por <paramref name="prefijo"/>.
    /// </summary>
    internal static async Task PulsarAsync(
        Microsoft.Playwright.ILocator elemento, string[]? etiquetasPermitidas = null,
        string? prefijo = null)
    {
        // The text checked is innerText, title, aria-label and value joined together, so a control
        // whose label sits only in an attribute is still screened.
        var contenido = (await elemento.EvaluateAsync<string>(
            "el => [el.innerText, el.getAttribute('title'), el.getAttribute('aria-label'), el.value].filter(x => x).join(' ').trim()",
            null,
            new Microsoft.Playwright.LocatorEvaluateOptions { Timeout = TopeClicMs }) ?? "").Trim();

        // Only the first 60 characters go into the error message.
        var texto = contenido.Length <= 60 ? contenido : contenido[..60];
        // The veto runs on the whole combined text before the allow-list and prefix checks, so
        // even an allowed label or a matching prefix is refused if any of its words is vetoed.
        if (TextoProhibido(contenido))
            throw new VetoBuzonException($"Clic vetado (texto \"{texto}\").");

        // The allow-list match is exact and ordinal, on text that has already been trimmed.
        if (etiquetasPermitidas is not null && !etiquetasPermitidas.Contains(contenido, StringComparer.Ordinal))
            throw new VetoBuzonException($"Clic fuera de lo permitido (texto \"{texto}\").");

        // The prefix match ignores case. Example: "Notificados (25)" passes the prefix
        // "Notificados".
        if (prefijo is not null && !contenido.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
            throw new VetoBuzonException(
                $"Clic fuera de lo esperado (texto \"{texto}\", se esperaba \"{prefijo}\").");

        // Both reading the text and clicking are limited to TopeClicMs, which is 10 s.
        await elemento.ClickAsync(new Microsoft.Playwright.LocatorClickOptions { Timeout = TopeClicMs });
    }

    /// <summary>Deja que un clic de una página dinámica termine de moverse.</summary>
    private static async Task EsperarTrasClicAsync(Ctx cx)
    {
        try
        {
            await cx.Pagina.WaitForLoadStateAsync(Microsoft.Playwright.LoadState.NetworkIdle,
                new Microsoft.Playwright.PageWaitForLoadStateOptions { Timeout = 30_000 }).WaitAsync(cx.Ct);
        }
        catch (Exception ex) when (ex is TimeoutException or Microsoft.Playwright.PlaywrightException)
        {
            // La red no siempre queda inactiva: se sigue igual.
        }

        await Task.Delay(3_000, cx.Ct);
    }

    /// <summary>Registra la firma pendiente y avisa, para no confundirla con un error.</summary>
    private static async Task<bool> FirmaAsync(
        Ctx cx, DescargaXML.Core.BuzonTributario.PasoBuzon paso)
    {
        // PidioFirmarEn is only ever set here, never cleared.
        if (!await PidioFirmarAsync(cx.Contexto)) return false;
        cx.Acum.PidioFirmarEn = paso;
        return true;
    }

    /// <summary>FirmaAsync que no lanza: para usarse desde un catch.</summary>
    private static async Task<bool> FirmaTolerantAsync(
        Ctx cx, DescargaXML.Core.BuzonTributario.PasoBuzon paso)
    {
        // Only Playwright, timeout and invalid-operation errors become false. Cancellation still
        // propagates.
        try { return await FirmaAsync(cx, paso); }
        catch (Exception ex) when (ex is Microsoft.Playwright.PlaywrightException
            or TimeoutException or InvalidOperationException) { return false; }
    }

    /// <summary>El marco principalNotificaciones.jsf de la página.</summary>
    private static Microsoft.Playwright.IFrame MarcoNotificaciones(Microsoft.Playwright.IPage pagina) =>
        pagina.Frames.FirstOrDefault(f =>
            f.Url.Contains("principalNotificaciones.jsf", StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("No se encontró el marco principalNotificaciones.jsf.");

    /// <summary>
    /// Entra a «Mis notificaciones» y espera su árbol. Devuelve true si el portal pidió
    /// firmar.
    /// </summary>
    private static async Task<bool> AbrirMisNotificacionesAsync(Ctx cx, int esperaMs)
    {
        var pagina = cx.Pagina;

        await pagina.GotoAsync(UrlNotificaciones, new Microsoft.Playwright.PageGotoOptions
        {
            WaitUntil = Microsoft.Playwright.WaitUntilState.DOMContentLoaded,
            Timeout = esperaMs,
        });
        await EsperarTrasClicAsync(cx);

        // The tree is polled every 500 ms for up to 60 s until the Notificados node (0_1) exists
        // in the notifications frame.
        var limite = DateTime.UtcNow.AddMilliseconds(EsperaMarcoMs);
        while (true)
        {
            cx.Ct.ThrowIfCancellationRequested();

            var marco = pagina.Frames.FirstOrDefault(f =>
                f.Url.Contains("principalNotificaciones.jsf", StringComparison.OrdinalIgnoreCase));
            try
            {
                if (marco is not null && await marco.Locator("[id$=\":docTree:0_1\"]").CountAsync() > 0)
                    break;
            }
            catch (Microsoft.Playwright.PlaywrightException) { }

            if (DateTime.UtcNow >= limite)
                throw new InvalidOperationException(
                    $"No apareció el árbol de Mis notificaciones (principalNotificaciones.jsf) en {EsperaMarcoMs / 1_000} s.");

            await Task.Delay(500, cx.Ct);
        }

        return await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
    }

    /// <summary>
    /// Selecciona el nodo Notificados del árbol. Devuelve true si el portal pidió firmar.
    /// </summary>
    private static async Task<bool> SeleccionarNotificadosAsync(Ctx cx)
    {
        var etiqueta = MarcoNotificaciones(cx.Pagina).Locator(
            "[id$=\":docTree:0_1\"] > .ui-treenode-content .ui-treenode-label").First;
        if (await etiqueta.CountAsync() == 0)
            throw new InvalidOperationException("No se encontró el nodo Notificados del árbol.");

        await PulsarAsync(etiqueta, prefijo: "Notificados");
        await EsperarTrasClicAsync(cx);

        return await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
    }

    /// <summary>
    /// Abre el árbol, lee «Pendientes (n)» y, si hay, lista los renglones por abrir sin
    /// abrir ninguno. Después lee la tabla de Notificados.
    /// </summary>
    private static async Task LeerNotificacionesAsync(Ctx cx, int esperaMs)
    {
        var pagina = cx.Pagina;

        if (await AbrirMisNotificacionesAsync(cx, esperaMs)) return;

        var textoPadre = await MarcoNotificaciones(pagina).EvaluateAsync<string?>(@"() => {
            const l = document.querySelector('[id$="":docTree:0_0""] > .ui-treenode-content .ui-treenode-label');
            return l ? (l.innerText || '').trim() : null;
        }");
        cx.Acum.Pendientes = LeerPendientes(textoPadre);

        // A count of 0 gives an empty list. An unreadable count leaves PorAbrir null, so "none"
        // and "unknown" stay distinct.
        if (cx.Acum.Pendientes == 0)
            cx.Acum.PorAbrir = [];
        else if (cx.Acum.Pendientes > 0)
        {
            // Si la lectura de los pendientes falla, PorAbrir queda nulo en vez de vacío.
            try
            {
                await LeerPorAbrirAsync(cx);
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or VetoBuzonException))
            {
                cx.Acum.PorAbrir = null;
                await FirmaTolerantAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
            }

            if (cx.Acum.PidioFirmarEn is not null) return;
        }

        if (await SeleccionarNotificadosAsync(cx)) return;

        var (filas, filasPorPagina) = await LeerNotificadosAsync(cx);
        // Rows are null when a paginator click brought a signature request. In that case nothing
        // is stored.
        if (cx.Acum.PidioFirmarEn is not null || filas is null) return;

        cx.Acum.Notificados = filas.Select(f => f.Renglon).ToList();
        cx.Acum.FilasLeidas = filas;
        cx.Acum.FilasPorPagina = filasPorPagina;
    }

    /// <summary>
    /// Vuelve a la tabla de Notificados y baja los PDF que falten, con las filas por página
    /// que se leyeron de la tabla.
    /// </summary>
    private static async Task BajarPdfsAsync(
        Ctx cx,
        List<FilaLeida> filas,
        ConsultaBuzon consulta,
        CapturaPdfBuzon captura,
        int esperaMs,
        DateTime? limitePdfsUtc)
    {
        // The comunicados step sent the same page to another address, so the tree and the table
        // have to be opened again before any PDF.
        if (await AbrirMisNotificacionesAsync(cx, esperaMs)) return;
        if (await SeleccionarNotificadosAsync(cx)) return;

        await CapturarPdfsAsync(cx, filas, consulta, cx.Acum.FilasPorPagina, captura, limitePdfsUtc);
    }

    /// <summary>
    /// Lista los renglones de «Pendientes» sin abrir ninguno.
    /// </summary>
    private static async Task LeerPorAbrirAsync(Ctx cx)
    {
        var marco = MarcoNotificaciones(cx.Pagina);

        // Raíz «Pendientes (n)»: sobre ella se listan los renglones por abrir.
        if (!await NodoSeleccionadoAsync(marco, "0_0"))
        {
            var etiqueta = marco.Locator("[id$=\":docTree:0_0\"] > .ui-treenode-content .ui-treenode-label").First;
            // Without the Pendientes label, nothing is listed and PorAbrir stays null.
            if (await etiqueta.CountAsync() == 0) return;
            await PulsarAsync(etiqueta, prefijo: "Pendientes");
            await EsperarTrasClicAsync(cx);

            if (await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones)) return;
        }

        var filas = await LeerFilasAsync(MarcoNotificaciones(cx.Pagina), notificadas: false);
        // An empty or missing table also leaves PorAbrir null, even though the count was positive.
        if (filas is not { Count: > 0 }) return;

        cx.Acum.PorAbrir = filas.Select(f => f.Renglon).ToList();
    }

    /// <summary>
    /// ¿Está seleccionado el nodo? El portal marca su contenido con ui-state-highlight o
    /// aria-selected.
    /// </summary>
    private static async Task<bool> NodoSeleccionadoAsync(Microsoft.Playwright.IFrame marco, string nodo) =>
        await marco.EvaluateAsync<bool>(@"
            (n) => {
              const c = document.querySelector('[id$="":docTree:' + n + '""] > .ui-treenode-content');
              return !!c && (c.classList.contains('ui-state-highlight') || c.getAttribute('aria-selected') === 'true');
            }", nodo);

    /// <summary>
    /// A missing control returns false, so it is treated like a disabled one.
    /// </summary>
    private static async Task<bool> HabilitadoAsync(Microsoft.Playwright.IFrame marco, string clase) =>
        await marco.EvaluateAsync<bool>(@"
            (c) => { const b = document.querySelector('[id$="":notificadasTable""] .' + c);
                     return !!b && !b.classList.contains('ui-state-disabled'); }", clase);

    /// <summary>
    /// Lee la tabla de Notificados o la otra tabla visible. Sin tabla, null.
    /// </summary>
    private static async Task<List<FilaLeida>?> LeerFilasAsync(Microsoft.Playwright.IFrame marco, bool notificadas)
    {
        // In "otra" mode the script takes the first visible datatable that is not
        // notificadasTable.
        var datos = await marco.EvaluateAsync<JsonElement>(JsFilas, notificadas ? "notificadas" : "otra");
        if (!datos.GetProperty("existe").GetBoolean()) return null;

        var encabezados = datos.GetProperty("encabezados").EnumerateArray()
            .Select(h => h.ValueKind == JsonValueKind.String ? h.GetString() ?? "" : "").ToList();
        // Headers that do not map throw instead of guessing at columns.
        var columnas = MapearColumnas(encabezados, notificadas)
            ?? throw new InvalidOperationException(
                $"La tabla no es la de {(notificadas ? "Notificados" : "Pendientes")} " +
                $"(encabezados: {Recorto(string.Join(" | ", encabezados), 120)}).");

        var leidas = new List<FilaLeida>();
        foreach (var fila in datos.GetProperty("filas").EnumerateArray())
        {
            if (!int.TryParse(fila.GetProperty("ri").GetString(), out var ri))
                throw new InvalidOperationException("Un renglón de la tabla no trae data-ri.");

            var celdas = fila.GetProperty("celdas").EnumerateArray()
                .Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "").ToList();
            // Every mapped index must exist in the row. Example: with columns 1, 2, 3 and 4, a row
            // needs at least 5 cells.
            if (celdas.Count <= new[] { columnas.Folio, columnas.Autoridad, columnas.Acto, columnas.Fecha }.Max())
                throw new InvalidOperationException("Un renglón de la tabla trae menos columnas de las esperadas.");

            leidas.Add(new FilaLeida(ri, celdas[columnas.Folio], celdas[columnas.Autoridad],
                celdas[columnas.Acto], celdas[columnas.Fecha]));
        }

        return leidas;
    }

    /// <summary>
    /// Identifica las columnas por encabezado, no por posición. La fecha es obligatoria:
    /// sin ella, null; las demás columnas caen a su posición habitual si no se hallan.
    /// </summary>
    internal static ColumnasBuzon? MapearColumnas(
        IReadOnlyList<string> encabezados, bool notificadas)
    {
        // Headers are lowercased, stripped of accents and have their spaces collapsed. Example:
        // "Fecha de  Notificación" becomes "fecha de notificacion".
        var quitadas = encabezados
            .Select(x => Regex.Replace(SinAcentos(x ?? ""), "\\s+", " ").Trim()).ToList();
        int Buscar(Func<string, bool> condicion) => quitadas.FindIndex(x => condicion(x));

        int fecha;
        if (notificadas)
        {
            fecha = Buscar(x => x.Contains("fecha de notificacion", System.StringComparison.Ordinal));
        }
        else
        {
            // For pending rows, a header with both "fecha" and "aviso" is preferred. Otherwise any
            // header with "aviso" is used.
            fecha = Buscar(x => x.Contains("fecha", System.StringComparison.Ordinal) && x.Contains("aviso", System.StringComparison.Ordinal));
            if (fecha < 0) fecha = Buscar(x => x.Contains("aviso", System.StringComparison.Ordinal));
        }
        if (fecha < 0) return null;

        var folio = Buscar(x => x.Contains("folio", System.StringComparison.Ordinal));
        var autoridad = Buscar(x => x.Contains("autoridad", System.StringComparison.Ordinal) || x.Contains("emisor", System.StringComparison.Ordinal));
        // Headers containing "folio" are excluded, so a folio header that also mentions the act is
        // not taken as the act column.
        var acto = Buscar(x =>
            (x.Contains("acto", System.StringComparison.Ordinal) || x.Contains("asunto", System.StringComparison.Ordinal))
            && !x.Contains("folio", System.StringComparison.Ordinal));

        // Only the date lacks a positional fallback. A fallback index may end up equal to the date
        // column.
        return new ColumnasBuzon(folio >= 0 ? folio : 1, autoridad >= 0 ? autoridad : 2, acto >= 0 ? acto : 3, fecha);
    }

    internal sealed record ColumnasBuzon(int Folio, int Autoridad, int Acto, int Fecha);

    private sealed record FilaLeida(int Ri, string Folio, string Autoridad, string Acto, string Fecha)
    {
        /// <summary>
        /// The row is built again on every access. Its date is null when the cell is not
        /// DD/MM/YYYY.
        /// </summary>
        public RenglonBuzon Renglon => new(Folio, Autoridad, Acto, LeerFecha(Fecha));
    }

    /// <summary>
    /// Confirma por su encabezado que la tabla es la de Notificados antes de pulsar «Ver».
    /// </summary>
    private static async Task ConfirmarTablaNotificadosAsync(Microsoft.Playwright.IFrame marco)
    {
        var datos = await marco.EvaluateAsync<JsonElement>(@"() => {
            const t = document.querySelector('[id$="":notificadasTable""]');
            return t ? [...t.querySelectorAll('thead th')].map(th => (th.innerText || th.textContent || '').trim()) : null;
        }");
        var encabezados = datos.ValueKind == JsonValueKind.Array
            ? datos.EnumerateArray().Select(h => h.GetString() ?? "").ToList() : null;
        // With no table or unmatched headers it throws, so «Ver» is never pressed on an
        // unconfirmed table.
        if (encabezados is null || MapearColumnas(encabezados, notificadas: true) is null)
            throw new InvalidOperationException(
                "La tabla de Notificados no se pudo confirmar por su encabezado; no se pulsó \"Ver\".");
    }

    /// <summary>
    /// Lectura de la tabla «Notificados» página por página con el paginador.
    /// </summary>
    private static async Task<(List<FilaLeida>? Filas, int FilasPorPagina)> LeerNotificadosAsync(Ctx cx)
    {
        var todas = new List<FilaLeida>();
        var filasPorPagina = FilasPorPaginaPorDefecto;

        for (var actual = 1; actual <= MaxPaginas; actual++)
        {
            var marco = MarcoNotificaciones(cx.Pagina);

            // Si la raíz dejó de estar seleccionada, la tabla puede ser de otra carpeta.
            if (!await NodoSeleccionadoAsync(marco, "0_1"))
                throw new InvalidOperationException(
                    "No se pudo confirmar que la raíz Notificados está seleccionada.");

            var pagina = await LeerFilasAsync(marco, notificadas: true)
                ?? throw new InvalidOperationException("No se encontró la tabla de Notificados (notificadasTable).");

            // An empty first page just means there are no notices. An empty later page means
            // paging went wrong, so it throws instead of returning a short list.
            if (actual > 1 && pagina.Count == 0)
                throw new InvalidOperationException(
                    $"La página {actual} de Notificados vino vacía.");

            // A data-ri already collected means the click did not change the page. Without this
            // check the same rows would be added again.
            if (pagina.Any(l => todas.Any(t => t.Ri == l.Ri)))
                throw new InvalidOperationException(
                    $"La página {actual} de Notificados repite renglones; el paginador no avanzó.");

            todas.AddRange(pagina);
            // Rows per page come from the first page only, because the last page can be shorter.
            // If the first page is empty, the default of 10 is kept.
            if (actual == 1 && pagina.Count > 0)
                filasPorPagina = pagina.Count;

            if (!await HabilitadoAsync(marco, "ui-paginator-next"))
                return (todas, filasPorPagina);
            // Reaching 20 pages with «next» still enabled throws instead of returning a list known
            // to be incomplete.
            if (actual == MaxPaginas)
                throw new InvalidOperationException(
                    $"Notificados tiene más de {MaxPaginas} páginas; no se leyó completa.");

            if (await PulsarPaginadorAsync(cx, "ui-paginator-next"))
                return (null, filasPorPagina);
        }

        return (null, filasPorPagina);
    }

    /// <summary>
    /// Pulsa un control del paginador de Notificados y espera a que la tabla se mueva.
    /// Devuelve true si el portal pidió firmar.
    /// </summary>
    private static async Task<bool> PulsarPaginadorAsync(Ctx cx, string clase)
    {
        var marco = MarcoNotificaciones(cx.Pagina);

        // Selection is checked before every paginator click, so the click cannot page a different
        // folder.
        if (!await NodoSeleccionadoAsync(marco, "0_1"))
            throw new InvalidOperationException(
                "La raíz Notificados dejó de estar seleccionada; se detuvo el paginador.");

        // Paginator controls are screened only by the veto list.
        await PulsarAsync(marco.Locator("[id$=\":notificadasTable\"] ." + clase).First);
        await EsperarTrasClicAsync(cx);

        return await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
    }

    /// <summary>Recorre los renglones cuyo PDF falta y deja el resultado de cada uno en el acumulado.</summary>
    private static async Task CapturarPdfsAsync(
        Ctx cx,
        List<FilaLeida> filas,
        ConsultaBuzon consulta,
        int filasPorPagina,
        CapturaPdfBuzon captura,
        DateTime? limitePdfsUtc = null)
    {
        // Rows are visited in ascending data-ri, so paging moves forward and seldom needs to jump
        // back to the first page.
        foreach (var fila in filas.OrderBy(f => f.Ri))
        {
            var pedir = PorPedir(fila.Renglon, consulta);
            if (pedir == DocumentosBuzon.Ninguno) continue;

            // Sin margen para otro renglón, los que siguen quedan para la siguiente revisión.
            if (!HayTiempoParaPdfs(DateTime.UtcNow, limitePdfsUtc))
            {
                // The count covers this row and every later row that still needs documents and has
                // no entry in Pdfs yet.
                var pendientes = filas.Count(f => f.Ri >= fila.Ri
                    && PorPedir(f.Renglon, consulta) != DocumentosBuzon.Ninguno
                    && !cx.Acum.Pdfs.Any(p => p.Folio == f.Folio));
                cx.Acum.AvisoPdfs = $"se acabó el tiempo para los PDF; " +
                    $"{pendientes} notificación(es) quedan para la siguiente revisión";
                return;
            }

            byte[]? aviso = null, acto = null, acuse = null;
            string? motivoAviso = null, motivoActo = null, motivoAcuse = null;
            try
            {
                if (await IrARenglonAsync(cx, fila, filasPorPagina))
                {
                    foreach (var (documento, opcion) in OpcionesVer)
                    {
                        if (!pedir.HasFlag(documento)) continue;
                        var (pdf, motivo) = await BajarPdfAsync(cx, fila.Ri, opcion, captura);
                        if (documento == DocumentosBuzon.Aviso) { aviso = pdf; motivoAviso = motivo; }
                        else if (documento == DocumentosBuzon.Acto) { acto = pdf; motivoActo = motivo; }
                        else { acuse = pdf; motivoAcuse = motivo; }
                        // A signature request stops the remaining documents of this row. What was
                        // fetched before it is still recorded below.
                        if (cx.Acum.PidioFirmarEn is not null) break;
                    }
                }
                else if (cx.Acum.PidioFirmarEn is null)
                {
                    // When the row cannot be reached and no signature was requested, every
                    // requested document gets the not-found reason. After a signature request the
                    // reasons stay null.
                    motivoAviso = pedir.HasFlag(DocumentosBuzon.Aviso) ? MotivoSinRenglon : null;
                    motivoActo = pedir.HasFlag(DocumentosBuzon.Acto) ? MotivoSinRenglon : null;
                    motivoAcuse = pedir.HasFlag(DocumentosBuzon.Acuse) ? MotivoSinRenglon : null;
                }
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or VetoBuzonException))
            {
                // Si no fue una firma pendiente, se cierra el diálogo que pudo quedar abierto
                // y se vuelve a mirar.
                if (!await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones))
                {
                    await CerrarDialogoPdfAsync(cx);
                    await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
                }
                // Un motivo ya registrado no se sobreescribe.
                if (aviso is null && pedir.HasFlag(DocumentosBuzon.Aviso) && motivoAviso is null)
                    motivoAviso = MotivoErrorPdf;
                if (acto is null && pedir.HasFlag(DocumentosBuzon.Acto) && motivoActo is null)
                    motivoActo = MotivoErrorPdf;
                if (acuse is null && pedir.HasFlag(DocumentosBuzon.Acuse) && motivoAcuse is null)
                    motivoAcuse = MotivoErrorPdf;
            }

            // Se anota también lo bajado antes de un error: se aprovecha y no se pierde.
            cx.Acum.Pdfs.Add(new PdfsBuzon(fila.Folio, aviso, acto, acuse,
                motivoAviso, motivoActo, motivoAcuse));
            if (cx.Acum.PidioFirmarEn is not null) return;
        }
    }

    /// <summary>
    /// Lleva la tabla de Notificados a la página del renglón (data-ri) y confirma que en esa
    /// posición está el folio pedido.
    /// </summary>
    private static async Task<bool> IrARenglonAsync(Ctx cx, FilaLeida fila, int filasPorPagina)
    {
        var boton = $"[id$=\":notificadasTable:{fila.Ri}:botonVer_button\"]";

        if (await MarcoNotificaciones(cx.Pagina).Locator(boton).CountAsync() == 0)
        {
            // El renglón está en otra página: se calcula desde la página que se ve.
            var primeros = await LeerFilasAsync(MarcoNotificaciones(cx.Pagina), notificadas: true);
            // The current page comes from the smallest data-ri on screen. Example: with 10 per
            // page, a visible minimum of 20 means page 3. An empty table is taken as page 1.
            var (saltarAlPrimero, siguientes) = ClicsPaginador(
                primeros is { Count: > 0 }
                    ? PaginaDeRenglon(primeros.Min(v => v.Ri), filasPorPagina) : 1,
                PaginaDeRenglon(fila.Ri, filasPorPagina));

            // The jump to the first page happens only when that control is enabled. If it is
            // disabled, the «next» clicks are still made from where the table stands.
            if (saltarAlPrimero
                && await HabilitadoAsync(MarcoNotificaciones(cx.Pagina), "ui-paginator-first")
                && await PulsarPaginadorAsync(cx, "ui-paginator-first"))
                return false;

            for (var i = 0; i < siguientes; i++)
            {
                if (!await HabilitadoAsync(MarcoNotificaciones(cx.Pagina), "ui-paginator-next")) break;
                if (await PulsarPaginadorAsync(cx, "ui-paginator-next")) return false;
            }

            // After paging, the row's button must be present. Otherwise the row counts as not
            // found.
            if (await MarcoNotificaciones(cx.Pagina).Locator(boton).CountAsync() == 0)
                return false;
        }

        var en = await LeerFilasAsync(MarcoNotificaciones(cx.Pagina), notificadas: true);

        // Si el folio en esa posición no coincide, mejor no pedir nada que bajar el de otro.
        return en?.FirstOrDefault(v => v.Ri == fila.Ri)?.Folio == fila.Folio;
    }

    /// <summary>
    /// Abre el «Ver» del renglón, pulsa <paramref name="opcion"/> y espera el PDF que
    /// recoge la captura. Devuelve el PDF y, si no se pudo entregar, el motivo.
    /// </summary>
    private static async Task<(byte[]? Pdf, string? Motivo)> BajarPdfAsync(
        Ctx cx, int ri, string opcion, CapturaPdfBuzon captura)
    {
        var marco = MarcoNotificaciones(cx.Pagina);
        if (!await NodoSeleccionadoAsync(marco, "0_1"))
            throw new InvalidOperationException(
                "La raíz Notificados dejó de estar seleccionada; no se pulsó \"Ver\".");

        await ConfirmarTablaNotificadosAsync(marco);

        // Lo capturado antes de este clic no cuenta.
        captura.Limpiar();

        // The «Ver» button is screened only by the veto list, with no allow-list or prefix.
        await PulsarAsync(marco.Locator($"[id$=\":notificadasTable:{ri}:botonVer_button\"]").First);
        await Task.Delay(500, cx.Ct);

        // A signature request right after the menu opens returns no PDF and no reason, so it is
        // not reported as a download failure.
        if (await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones)) return (null, null);

        var items = marco.Locator($"[id$=\":notificadasTable:{ri}:botonVer_menu\"] .ui-menuitem-text");
        Microsoft.Playwright.ILocator? elegido = null;
        var total = await items.CountAsync();
        // The first menu item whose trimmed text equals the option exactly is chosen.
        for (var j = 0; j < total && elegido is null; j++)
            if ((await items.Nth(j).InnerTextAsync(new Microsoft.Playwright.LocatorInnerTextOptions { Timeout = 5_000 })).Trim() == opcion)
                elegido = items.Nth(j);

        if (elegido is null)
        {
            // El menú sigue abierto: se cierra antes de seguir.
            await cx.Pagina.Keyboard.PressAsync("Escape");
            // The Escape key press comes first so the open menu does not cover the next check.
            await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);
            return (null, MotivoSinOpcionVer);
        }

        // Only the three labels in OpcionesVer pass here, compared exactly, so no other entry of
        // the «Ver» menu can be clicked through this call.
        await PulsarAsync(elegido, etiquetasPermitidas: OpcionesVer.Select(o => o.Etiqueta).ToArray());
        await Task.Delay(1_000, cx.Ct);

        var pidioAntes = await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);

        byte[]? pdf = null;
        if (!pidioAntes)
        {
            var limite = DateTime.UtcNow.AddMilliseconds(EsperaPdfMs);
            // The capture is polled every 500 ms for up to EsperaPdfMs, which is 20 s.
            while ((pdf = captura.Primero()) is null && DateTime.UtcNow < limite)
                await Task.Delay(500, cx.Ct);
        }

        // Llegue o no el PDF, se cierra lo que haya quedado abierto.
        await CerrarDialogoPdfAsync(cx);

        // The check is repeated only when no signature request was seen before the wait.
        if (!pidioAntes) await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Notificaciones);

        // A null result from Normalizar counts as no PDF delivered.
        var normalizado = DescargaXML.Core.PortalSat.ValidadorPdf.Normalizar(pdf);
        // After a signature request, a missing PDF gets no reason. When the PDF is missing for any
        // other cause, the reason is the timeout.
        if (normalizado is not null || pidioAntes)
            return (normalizado, null);
        return (null, MotivoSinPdf);
    }

    /// <summary>
    /// Cierra lo que el pedido del PDF pudo dejar abierto: el menú «Ver» (Escape) y los diálogos
    /// visibles del marco de notificaciones, por su botón de cierre. No lanza.
    /// </summary>
    private static async Task CerrarDialogoPdfAsync(Ctx cx)
    {
        try
        {
            await cx.Pagina.Keyboard.PressAsync("Escape");
            var marco = cx.Pagina.Frames.FirstOrDefault(f =>
                f.Url.Contains("principalNotificaciones.jsf", StringComparison.OrdinalIgnoreCase));
            if (marco is null) return;
            var cierres = marco.Locator(".ui-dialog:visible .ui-dialog-titlebar-close");
            for (var i = 0; i < 3 && await cierres.CountAsync() > 0; i++)
            {
                await PulsarAsync(cierres.First);
                await Task.Delay(500, cx.Ct);
            }
        }
        catch (Exception ex) when (ex is Microsoft.Playwright.PlaywrightException or TimeoutException
            or VetoBuzonException) { }
    }

    /// <summary>
    /// Lee «Mis comunicados»: espera su iframe y guarda el HTML.
    /// </summary>
    private static async Task LeerComunicadosAsync(Ctx cx, int esperaMs)
    {
        var pagina = cx.Pagina;
        await pagina.GotoAsync(UrlComunicados, new Microsoft.Playwright.PageGotoOptions
        {
            WaitUntil = Microsoft.Playwright.WaitUntilState.DOMContentLoaded,
            Timeout = esperaMs,
        });

        Microsoft.Playwright.IFrame? marco = null;
        var limite = DateTime.UtcNow.AddMilliseconds(EsperaMarcoMs);
        while (marco is null && DateTime.UtcNow < limite)
        {
            cx.Ct.ThrowIfCancellationRequested();
            // The frame is identified by both its host and its page path.
            marco = pagina.Frames.FirstOrDefault(f =>
                f.Url.Contains("aplicacionesc.mat.sat.gob.mx", StringComparison.OrdinalIgnoreCase)
                && f.Url.Contains("WebComunicados/Comunicados.aspx", StringComparison.OrdinalIgnoreCase));
            if (marco is null) await Task.Delay(1_000, cx.Ct);
        }

        if (marco is null)
            throw new InvalidOperationException($"No apareció el iframe de Mis comunicados en {EsperaMarcoMs / 1_000} s.");

        try
        {
            // The load wait is limited to 30 s and a timeout is ignored. A fixed pause of 3 s
            // follows.
            await marco.WaitForLoadStateAsync(Microsoft.Playwright.LoadState.Load,
                new Microsoft.Playwright.FrameWaitForLoadStateOptions { Timeout = 30_000 }).WaitAsync(cx.Ct);
        }
        catch (Exception ex) when (ex is TimeoutException or Microsoft.Playwright.PlaywrightException) { }
        await Task.Delay(3_000, cx.Ct);

        // After a signature request the HTML is not stored.
        if (await FirmaAsync(cx, DescargaXML.Core.BuzonTributario.PasoBuzon.Comunicados)) return;

        cx.Acum.HtmlComunicados = await marco.ContentAsync();
    }

    /// <summary>Script que lee la tabla: encabezados y, por renglón, data-ri y celdas.</summary>
    private const string JsFilas = @"(modo) => {
  const visible = e => !!e.getClientRects().length && getComputedStyle(e).visibility !== 'hidden';

  let tabla = null;
  if (modo === 'notificadas') tabla = document.querySelector('[id$="":notificadasTable""]');
  else tabla = [...document.querySelectorAll('.ui-datatable')]
         .find(t => !(t.id || '').endsWith(':notificadasTable') && visible(t)) || null;
  if (!tabla) return { existe: false, encabezados: [], filas: [] };

  const encabezados = [...tabla.querySelectorAll('thead th')]
    .map(th => (th.innerText || th.textContent || '').trim());

  const filas = [];
  for (const tr of tabla.querySelectorAll('tbody tr[data-ri]'))
    filas.push({ ri: tr.getAttribute('data-ri'),
                 celdas: [...tr.querySelectorAll('td')].map(td => (td.innerText || '').trim()) });

  return { existe: true, encabezados, filas };
}";

    private static string Recorto(string texto, int max) => texto.Length <= max ? texto : texto[..max];

    /// <summary>Minúsculas sin acentos.</summary>
    private static string SinAcentos(string texto)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits accented letters, and dropping the combining marks keeps the base letter.
        // Example: "Notificación" becomes "notificacion".
        foreach (var car in texto.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(car) != UnicodeCategory.NonSpacingMark)
                sb.Append(car);
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>Palabras que vetan un clic si aparecen completas en su texto.</summary>
    private static readonly HashSet<string> PalabrasVetadas = new(StringComparer.Ordinal)
    {
        "alta", "baja", "contacto", "logout", "pago", "pagos", "pagar",
    };

    /// <summary>Raíces que vetan cualquier palabra que empiece por ellas.</summary>
    private static readonly string[] RaicesVetadas =
    [
        "firm", "abri", "acept", "rechaz", "envi", "mover", "renombr", "crear", "elimin", "borr",
        "registr", "modific", "cancel", "solicit", "present", "declar", "guard", "actualiz", "promocion",
        "aclaracion",
    ];

    /// <summary>
    /// A null field means that part was not read. An empty list means it was read and had nothing.
    /// </summary>
    private sealed class Acumulado
    {
        public int? Pendientes;
        public List<RenglonBuzon>? PorAbrir;
        public List<RenglonBuzon>? Notificados;
        public string? HtmlComunicados;
        public List<FilaLeida>? FilasLeidas;
        public readonly List<PdfsBuzon> Pdfs = [];
        /// <summary>
        /// This stays at 10 until the first Notificados page is read.
        /// </summary>
        public int FilasPorPagina = FilasPorPaginaPorDefecto;
        /// <summary>
        /// Once this is set, every later step stops.
        /// </summary>
        public DescargaXML.Core.BuzonTributario.PasoBuzon? PidioFirmarEn;
        public string? AvisoPdfs;
    }

    /// <summary>El estado compartido entre los pasos.</summary>
    private sealed class Ctx(
        Microsoft.Playwright.IBrowserContext contexto,
        Microsoft.Playwright.IPage pagina,
        Acumulado acum,
        CancellationToken ct)
    {
        public Microsoft.Playwright.IBrowserContext Contexto { get; } = contexto;
        public Microsoft.Playwright.IPage Pagina { get; } = pagina;
        public Acumulado Acum { get; } = acum;
        public CancellationToken Ct { get; } = ct;
    }
}
