using System.Text.Json;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Flujo de la consulta de acuses de la contabilidad electrónica:
/// <c>https://ceportalconsultaextprod.clouda.sat.gob.mx/</c>.
/// <para>
/// Cada ejercicio marcado se consulta así:
/// <list type="bullet">
/// <item>Se fija el criterio por <b>Año</b> y el intervalo <b>1-13</b>.</item>
/// <item>Motivo, Tipo de archivo y Estatus quedan en <c>0</c> («Todos»).</item>
/// <item>Se pulsa Buscar, se lee la tabla y se recorren sus páginas.</item>
/// <item>Por cada envío se bajan, cuando corresponde, el acuse de recepción (<c>AR_{folio}</c>) y el
/// de procesamiento (<c>APA_{folio}</c>).</item>
/// </list>
/// Los acuses se descargan por HTTP con la sesión del contexto (<c>APIRequest</c>).
/// </para>
/// </summary>
internal static class FlujoContabilidadElectronica
{
    /// <summary>Entrada de la aplicación de consulta de acuses.</summary>
    internal const string UrlEntrada = "https://ceportalconsultaextprod.clouda.sat.gob.mx/";

    /// <summary>Prefijo del host de la aplicación de consulta; reconoce sus páginas.</summary>
    private const string Host = "ceportalconsultaextprod.";

    /// <summary>
    /// Pausa tras cada cambio que repinta el formulario: marcar el radio de criterios o elegir un
    /// valor en un combo.
    /// </summary>
    private const int PausaCombosMs = 1500;

    /// <summary>
    /// Ejecuta la consulta. Pasos que se reportan con <paramref name="fijarPaso"/>:
    /// <list type="bullet">
    /// <item>1: abrir la entrada.</item>
    /// <item>4: esperar el regreso a la consulta tras <paramref name="iniciarSesion"/>.</item>
    /// <item>5: leer los ejercicios y bajar los acuses.</item>
    /// </list>
    /// <para>
    /// <paramref name="diagnostico"/> se evalúa sólo al fallar; si devuelve texto, éste se anexa
    /// al mensaje de fallo. Puede ser <c>null</c>.
    /// </para>
    /// </summary>
    public static async Task<ResultadoContabilidad> EjecutarAsync(
        IBrowserContext contexto,
        IPage pagina,
        ConsultaContabilidad consulta,
        string? password,
        Func<Task> iniciarSesion,
        Action<int> fijarPaso,
        int esperaMs,
        CancellationToken ct,
        Func<Task<string>>? diagnostico = null)
    {
        // 1. Abrir la entrada.
        fijarPaso(1);
        var error = await FlujoDeclaraciones.CargarEntradaAsync(contexto, pagina, UrlEntrada, ct);
        if (error is not null)
        {
            // Reports step 1 with the error text sanitized against the password.
            return ResultadoContabilidad.Fallo(1, ClientePortalSat.SanearYRecortar(error, password));
        }

        // 2-3. Auto-login único del SAT.
        await iniciarSesion();
        fijarPaso(4);

        // Se espera a que alguna página del contexto esté en el host de la consulta.
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        var regreso = false;
        // Polls every 500 ms for up to esperaMs. Any page of the context counts, not just the one
        // passed in.
        while (DateTime.UtcNow < limite && !regreso)
        {
            ct.ThrowIfCancellationRequested();
            regreso = contexto.Pages.Any(p => EsHostConsulta(p.Url));
            if (!regreso) { await Task.Delay(500, ct); }
        }

        if (!regreso)
        {
            var textos = await ClientePortalSat.TextosDeErrorAsync(contexto);
            // Integer division: 45500 ms reads as "45 s".
            var detalle = $"No se regresó a la consulta de acuses en {esperaMs / 1000} s (¿e.firma rechazada?).";
            if (textos.Length > 0) { detalle += " Mensaje del SAT: " + textos; }
            var fallo = ClientePortalSat.SanearYRecortar(detalle, password);
            var diag = await DiagAsync(diagnostico);
            return ResultadoContabilidad.Fallo(4, AyudasContabilidad.ConDiagnostico(fallo, diag));
        }
        // From here on the flow works on the first page found on the consultation host, which may
        // be a different page than the parameter.
        pagina = contexto.Pages.First(p => EsHostConsulta(p.Url));
        // Se espera la carga completa de la página de consulta; si tarda, se sigue igual.
        try { await pagina.WaitForLoadStateAsync(LoadState.Load, new PageWaitForLoadStateOptions { Timeout = 20000 }); }
        catch (TimeoutException) { /* esperar el radio y el botón igual */ }

        // 5. Por cada ejercicio: criterios, lectura y acuses. Un tope o una falla devuelven un
        //    resultado parcial que conserva lo ya leído.
        fijarPaso(5);
        var envios = new List<EnvioLeido>();
        var consultados = new List<int>();
        var avisos = new List<string>();
        foreach (var ejercicio in consulta.Ejercicios)
        {
            // Checked before each year, so a cancel returns the years already finished plus
            // everything read so far.
            if (ct.IsCancellationRequested)
            {
                var aviso = $"Ejercicio {ejercicio}: Tiempo agotado.";
                var diag = await DiagAsync(diagnostico);
                return Parcial(aviso, diag, envios, consultados, password);
            }

            List<FilaContabilidad> filas;
            try
            {
                filas = await LeerEjercicioAsync(pagina, ejercicio, esperaMs, avisos, ct);
            }
            catch (OperationCanceledException)
            {
                var aviso = $"Ejercicio {ejercicio}: Tiempo agotado.";
                var diag = await DiagAsync(diagnostico);
                return Parcial(aviso, diag, envios, consultados, password);
            }
            catch (Exception ex)
            {
                var textos = await ClientePortalSat.TextosDeErrorAsync(contexto);
                var detalle = PrimeraLinea(ex.Message);
                if (textos.Length > 0) { detalle += " Mensaje del SAT: " + textos; }
                var aviso = $"Ejercicio {ejercicio}: {detalle}";
                var diag = await DiagAsync(diagnostico);
                return Parcial(aviso, diag, envios, consultados, password);
            }

            // Index of the first row whose acuses are not yet downloaded. The cancel handler uses
            // it to keep the remaining rows.
            var siguiente = 0;
            try
            {
                while (siguiente < filas.Count)
                {
                    ct.ThrowIfCancellationRequested();
                    envios.Add(await BajarAcusesAsync(contexto, filas[siguiente], consulta, ct));
                    siguiente++;
                }
            }
            catch (OperationCanceledException)
            {
                for (var i = siguiente; i < filas.Count; i++)
                {
                    // Rows not reached are still returned, with both acuses null, so no row that
                    // was read is lost.
                    envios.Add(new EnvioLeido(filas[i], PdfRecepcion: null, PdfProcesamiento: null));
                }
                var aviso = $"Ejercicio {ejercicio}: Tiempo agotado bajando acuses.";
                var diag = await DiagAsync(diagnostico);
                return Parcial(aviso, diag, envios, consultados, password);
            }
            // A year counts as consulted only after every one of its rows went through
            // BajarAcusesAsync.
            consultados.Add(ejercicio);
        }

        // Notices from every year are joined with " | ". The message stays null when there are
        // none.
        var mensaje = avisos.Count == 0 ? null : string.Join(" | ", avisos);
        return new ResultadoContabilidad(
            envios,
            consultados,
            PasoFallido: null,
            mensaje is null ? null : ClientePortalSat.SanearYRecortar(mensaje, password));
    }

    /// <summary>
    /// Espera, con el tope dado, a que el elemento esté en el DOM (<c>state=attached</c>).
    /// Devuelve <c>false</c> si no aparece.
    /// </summary>
    private static async Task<bool> EsperarPresenteAsync(ILocator locator, int esperaMs)
    {
        try
        {
            // Attached rather than visible, so a hidden element still counts as present.
            await locator.First.WaitForAsync(new LocatorWaitForOptions { Timeout = esperaMs, State = WaitForSelectorState.Attached });
            return true;
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return false; }
    }

    private static async Task<string> DiagAsync(Func<Task<string>>? diagnostico)
    {
        if (diagnostico is null) { return ""; }
        // A failing diagnostic yields "" so it never replaces the original failure message.
        try { return await diagnostico(); }
        catch { return ""; }
    }

    /// <summary>
    /// Null or relative URLs give false. The prefix match ignores case, so
    /// "CEPORTALCONSULTAEXTPROD.clouda.sat.gob.mx" matches.
    /// </summary>
    internal static bool EsHostConsulta(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.StartsWith(Host, StringComparison.OrdinalIgnoreCase);

    private static async Task<List<FilaContabilidad>> LeerEjercicioAsync(
        IPage pagina,
        int ejercicio,
        int esperaMs,
        List<string> avisos,
        CancellationToken ct)
    {
        // Se marca el radio de criterios antes de elegir los combos.
        var criterios = pagina.Locator("#rdoCriterios");
        if (!await EsperarPresenteAsync(criterios, esperaMs))
        {
            throw new ClientePortalSat.PasoFallo("La consulta de acuses no trae el radio de criterios (#rdoCriterios).");
        }
        // The radio is checked before any combo is chosen, as the comment above requires.
        await criterios.CheckAsync(new LocatorCheckOptions { Timeout = esperaMs });
        // Tras marcarlo, pausa breve antes de tocar los combos.
        await Task.Delay(PausaCombosMs, ct);

        // Año = el ejercicio, intervalo completo 1–13, y los tres filtros en 0 («Todos»).
        var combos = new (string Id, string Valor)[]
        {
            ("ddlAnio", ejercicio.ToString()),
            ("ddlMesInicio", "1"),
            ("ddlMesFin", "13"),
            ("ddlMotivo", "0"),
            ("ddlTipoArchivo", "0"),
            ("ddlEstatus", "0"),
        };
        // Order matters: the year goes first, and each selection waits PausaCombosMs for the form
        // to redraw.
        foreach (var (id, valor) in combos)
        {
            try
            {
                var seleccion = pagina.Locator("#" + id);
                await seleccion.SelectOptionAsync(valor, new LocatorSelectOptionOptions { Timeout = esperaMs });
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
            {
                // Rethrown as PasoFallo. The caller's general catch turns it into a partial result
                // for this year.
                throw new ClientePortalSat.PasoFallo($"No se pudo elegir {id}={valor}: {PrimeraLinea(ex.Message)}");
            }
            // Pausa entre cambios de combo: el formulario se repinta y el siguiente
            // `selectOption` no debe correr contra un DOM que aún se rehace.
            await Task.Delay(PausaCombosMs, ct);
        }

        // Grid HTML before the click. EsperarCambioAsync compares against it to tell a new result
        // from the old one.
        var antes = await HtmlGridAsync(pagina);
        var buscar = pagina.Locator("#btnBuscar");
        if (!await EsperarPresenteAsync(buscar, esperaMs))
        {
            throw new ClientePortalSat.PasoFallo("No se encontró el botón Buscar (#btnBuscar).");
        }
        // Fixed 30 s for the click, regardless of esperaMs.
        await buscar.ClickAsync(new LocatorClickOptions { Timeout = 30000 });

        var html = await EsperarCambioAsync(pagina, antes, esperaMs, ct);

        var filas = new List<FilaContabilidad>();
        // Folios already seen are skipped, so a row repeated on a later page is counted once,
        // keeping its first occurrence.
        var folios = new HashSet<string>();
        void Sumar(string h)
        {
            foreach (var fila in LectorTablaContabilidad.Leer(h))
            {
                if (folios.Add(fila.Folio)) { filas.Add(fila); }
            }
        }

        Sumar(html);

        // «X resultados»: si la página del SAT no entrega todo, se cambia el ddlPagina.
        var total = LectorTablaContabilidad.TotalRegistros(html);
        // No total and no rows means nothing to page through. An empty list is returned, with a
        // notice only for unrecognised grid text.
        if (total is null && filas.Count == 0)
        {
            // Sin filas ni total: si el texto del grid no dice que no hubo resultados, se avisa
            // con el texto que respondió el portal.
            var texto = await TextoGridAsync(pagina);
            if (texto.Length > 0 && !AyudasContabilidad.EsSinResultados(texto))
            {
                avisos.Add($"Ejercicio {ejercicio}: el portal respondió \"{Recortar(texto)}\" y no se leyó ninguna fila.");
            }
            return filas;
        }

        // Without a total the target equals the rows read, so no paging happens.
        var objetivo = total ?? filas.Count;
        if (filas.Count < objetivo)
        {
            var avisado = false;
            var paginas = await ValoresPaginaAsync(pagina);
            // The first option is skipped because that page's rows were already read.
            foreach (var valor in paginas.Skip(1))
            {
                if (filas.Count >= objetivo) { break; }
                ct.ThrowIfCancellationRequested();
                var htmlPrevio = await HtmlGridAsync(pagina);
                // The wait compares against this folio. When the grid is empty it is null, and any
                // folio that appears counts as a change.
                var primerFolio = LectorTablaContabilidad.Leer(htmlPrevio).FirstOrDefault()?.Folio;
                try
                {
                    await pagina.Locator("#ddlPagina").SelectOptionAsync(valor, new LocatorSelectOptionOptions { Timeout = 15000 });
                    Sumar(await EsperarPrimerFolioDistintoAsync(pagina, primerFolio, esperaMs, ct));
                }
                catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
                {
                    // A failed page switch ends paging for this year but keeps the rows read. The
                    // year still completes.
                    avisos.Add($"Ejercicio {ejercicio}: no se pudo pasar a la página {valor} ({PrimeraLinea(ex.Message)}); se leyeron {filas.Count} de {objetivo}.");
                    avisado = true;
                    break;
                }
            }
            // avisado prevents a second notice when the loop already explained the shortfall.
            if (filas.Count < objetivo && !avisado)
            {
                avisos.Add($"Ejercicio {ejercicio}: se leyeron {filas.Count} de {objetivo} envíos (el selector de página no ofreció más).");
            }
        }

        return filas;
    }

    /// <summary>
    /// Descarga los acuses de una fila por HTTP con la sesión del contexto (<c>APIRequest</c>).
    /// <list type="bullet">
    /// <item>El de recepción <c>AR_</c> se baja si aún no está guardado.</item>
    /// <item>El de procesamiento <c>APA_</c> se baja cuando el estatus de la fila y lo ya guardado
    /// lo piden.</item>
    /// </list>
    /// El envío se conserva aunque un acuse no llegue.
    /// </summary>
    private static async Task<EnvioLeido> BajarAcusesAsync(
        IBrowserContext contexto,
        FilaContabilidad fila,
        ConsultaContabilidad consulta,
        CancellationToken ct)
    {
        byte[]? recepcion = null;
        byte[]? procesamiento = null;

        if (EvaluadorContabilidadElectronica.DebeBajarRecepcion(consulta.FoliosConRecepcion.Contains(fila.Folio)))
        {
            recepcion = await DescargarAsync(contexto, UrlAcuse("AR", fila.Folio, 1));
        }

        // A cancel here discards a recepción already downloaded for this row. The caller then adds
        // the row with both acuses null.
        ct.ThrowIfCancellationRequested();

        // Null when the folio has no saved procesamiento.
        EstatusEnvioContabilidad? procGuardado = consulta.ProcesamientoGuardado.TryGetValue(fila.Folio, out var e) ? e : null;
        if (EvaluadorContabilidadElectronica.DebeBajarProcesamiento(fila.Estatus, procGuardado))
        {
            procesamiento = await DescargarAsync(contexto, UrlAcuse("APA", fila.Folio, 2));
        }

        return new EnvioLeido(fila, recepcion, procesamiento);
    }

    /// <summary>URL directa de un acuse.</summary>
    internal static string UrlAcuse(string prefijo, string folio, int tipoAcuse)
        => $"{UrlEntrada}ConsultaAcuses/{prefijo}_{folio}?folio={folio}&tipoAcuse={tipoAcuse}";

    /// <summary>
    /// PDF del endpoint por HTTP plano. Cualquier falla de transporte cuenta como «sin archivo».
    /// </summary>
    private static async Task<byte[]?> DescargarAsync(IBrowserContext contexto, string url)
    {
        try
        {
            // Uses the context's request client, which shares the browser session's cookies.
            var resp = await contexto.APIRequest.GetAsync(url, new APIRequestContextOptions { Timeout = 30000 });
            await using var _ = resp; // la respuesta se libera al salir del alcance
            return ValidadorPdf.Normalizar(await resp.BodyAsync());
        }
        catch (PlaywrightException) { return null; }
        catch (TimeoutException) { return null; }
    }

    private static async Task<string> HtmlGridAsync(IPage pagina)
    {
        // "" stands for a missing grid or a 2 s timeout. Callers never treat "" as a change.
        try { return await pagina.Locator("#divGridAcuses").InnerHTMLAsync(new LocatorInnerHTMLOptions { Timeout = 2000 }); }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return ""; }
    }

    /// <summary>
    /// Texto del grid con los espacios normalizados. Los mensajes del portal (p. ej.
    /// «No se encontraron …») llegan ahí como texto.
    /// </summary>
    private static async Task<string> TextoGridAsync(IPage pagina)
    {
        try
        {
            var texto = await pagina.Locator("#divGridAcuses").InnerTextAsync(new LocatorInnerTextOptions { Timeout = 2000 });
            // Splitting on null separators splits on any whitespace, e.g. "No se\n   encontraron"
            // becomes "No se encontraron".
            return string.Join(" ", texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return ""; }
    }

    /// <summary>
    /// Espera, tras pulsar «Buscar», a que el HTML del grid cambie. Si antes no había filas y el
    /// HTML sigue igual, a los 10 s se acepta el vigente. Al agotar <c>esperaMs</c> se lanza
    /// <see cref="ClientePortalSat.PasoFallo"/>.
    /// </summary>
    private static async Task<string> EsperarCambioAsync(IPage pagina, string antes, int esperaMs, CancellationToken ct)
    {
        var inicio = DateTime.UtcNow;
        var limite = inicio.AddMilliseconds(esperaMs);
        var anteriorSinFilas = LectorTablaContabilidad.Leer(antes).Count == 0;
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1000, ct);
            var html = await HtmlGridAsync(pagina);
            // An empty read is never taken as a change, only a non-empty one that differs from the
            // HTML before the click.
            if (html.Length > 0 && html != antes)
            {
                // El cambio puede llegar en partes: se espera 1 s más y se relee el grid.
                await Task.Delay(1000, ct);
                return await HtmlGridAsync(pagina);
            }
            // Si el grid ya estaba sin filas y no cambia, a los 10 s se toma como respuesta; el
            // tope firme sigue siendo `esperaMs`.
            if (anteriorSinFilas && html.Length > 0 && DateTime.UtcNow - inicio > TimeSpan.FromSeconds(10))
            {
                return html;
            }
        }
        throw new ClientePortalSat.PasoFallo($"El portal no mostró resultados en {esperaMs / 1000} s tras pulsar Buscar.");
    }

    /// <summary>
    /// Tras elegir otra página en <c>ddlPagina</c>, espera a que el primer folio del grid sea
    /// distinto del anterior y devuelve el HTML nuevo.
    /// </summary>
    private static async Task<string> EsperarPrimerFolioDistintoAsync(
        IPage pagina,
        string? primerFolioAnterior,
        int esperaMs,
        CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1000, ct);
            var html = await HtmlGridAsync(pagina);
            var actual = LectorTablaContabilidad.Leer(html).FirstOrDefault()?.Folio;
            // An empty grid (null folio) keeps waiting instead of counting as the new page.
            if (actual is not null && actual != primerFolioAnterior) { return html; }
        }
        // TimeoutException, so the paging catch treats it as a failed page switch rather than a
        // failed year.
        throw new TimeoutException($"el grid no cambió en {esperaMs / 1000} s");
    }

    private static async Task<List<string>> ValoresPaginaAsync(IPage pagina)
    {
        try
        {
            var json = await pagina.Locator("#ddlPagina option")
                .EvaluateAllAsync<string>("els => JSON.stringify(els.map(e => e.value))");
            using var doc = JsonDocument.Parse(json);
            // Options with empty or null values are dropped.
            return doc.RootElement.EnumerateArray().Select(x => x.GetString() ?? "").Where(v => v.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return []; }
    }

    /// <summary>
    /// Trim also removes a trailing '\r' left by "\r\n".
    /// </summary>
    private static string PrimeraLinea(string mensaje) => mensaje.Split('\n')[0].Trim();

    /// <summary>
    /// Cuts to at most 120 characters.
    /// </summary>
    private static string Recortar(string texto) => texto.Length <= 120 ? texto : texto[..120];

    private static ResultadoContabilidad Parcial(
        string mensaje,
        string diag,
        List<EnvioLeido> envios,
        List<int> consultados,
        string? password)
        => new(
            envios.ToList(),
            consultados.ToList(),
            PasoFallido: 5,
            AyudasContabilidad.ConDiagnostico(ClientePortalSat.SanearYRecortar(mensaje, password), diag));
}
