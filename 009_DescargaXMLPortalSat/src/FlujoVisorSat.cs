using System.Text.Json;
using System.Text.RegularExpressions;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.VisorSat;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// <para>Lee el "<b>Visor de facturas emitidas y recibidas</b>"
/// (<c>ptcvisorcfdiingegr.clouda.sat.gob.mx</c>) y la "<b>Nómina</b>" del patrón
/// (<c>ptscdanvisoret.clouda.sat.gob.mx</c>: el acumulado anual y, por ejercicio, el detalle
/// mensual y su PDF), con <b>e.firma</b>.</para>
/// <para>Las respuestas del visor son JSON con HTML dentro; se devuelven crudas para que el
/// <see cref="ClienteVisorSat"/> las lea. La nómina no usa un POST reutilizable: se entra al
/// formulario y se consulta, del mismo modo que un contribuyente. La pestaña se mantiene entre
/// partes: el siguiente enlace suele abrir una pestaña distinta, que se toma como la nueva.</para>
/// <para>Lo que falla se acumula en <see cref="ResultadoVisor.FallosFacturas"/>/<c>FallosNomina</c>
/// en vez de tumbar el lote, igual que con el resto de los trámites.</para>
/// </summary>
internal static partial class FlujoVisorSat
{
    /// <summary>Espera máxima a que las respuestas del visor aparezcan y a que el propio visor
    /// termine de hablarle al SAT.</summary>
    const int EsperaCapturasMs = 30_000;

    /// <summary>Tope de cada consulta del visor.</summary>
    const int TopeConsultaMs = 60_000;

    /// <summary>
    /// Tiempo máximo que se espera a que una navegación llegue a sustituir a la página que se
    /// dejó. No ahorra espera cuando la navegación sucede (se vuelve en la primera respuesta),
    /// y evita quedarse colgado hasta el tope global de la descarga si la navegación no se
    /// dispara.
    /// </summary>
    const int TopeNavegacionMs = 60_000;

    /// <summary>
    /// Descarga del visor con la sesión de e.firma: entra, espera a volver al visor y lee las
    /// facturas y, si el contribuyente es patrón, la nómina.
    /// </summary>
    public static async Task<ResultadoVisor> EjecutarAsync(
        IBrowserContext contexto,
        IPage pagina,
        ConsultaVisor consulta,
        string password,
        CapturaVisor captura,
        Func<Task> iniciarSesion,
        Action<int> fijarPaso,
        int esperaMs,
        CancellationToken ct,
        Func<string, Task<string>>? diagnostico = null)
    {
        fijarPaso(1);
        string? error = await FlujoDeclaraciones.CargarEntradaAsync(
            contexto, pagina, "https://ptcvisorcfdiingegr.clouda.sat.gob.mx/", ct);
        if (error != null)
            return ResultadoVisor.Fallo(1, ClientePortalSat.SanearYRecortar(error, password));

        await iniciarSesion();
        fijarPaso(4);

        // Esperar a que alguna de las páginas del contexto sea del visor.
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        bool regreso = false;
        while (DateTime.UtcNow < limite && !regreso)
        {
            ct.ThrowIfCancellationRequested();
            // Every page of the context is checked, because the e.firma login may finish in a
            // different tab from the one it started in.
            regreso = contexto.Pages.Any(p => AyudasVisorSat.EsHostVisor(p.Url));
            if (!regreso) await Task.Delay(500, ct);
        }
        if (!regreso)
        {
            string informado = await ClientePortalSat.TextosDeErrorAsync(contexto);
            // Integer division: 90_500 ms shows as "90 s".
            string mensaje = $"No se regresó al visor del SAT en {esperaMs / 1000} s (¿e.firma rechazada?).";
            if (informado.Length > 0) mensaje += " Mensaje del SAT: " + informado;
            string sano = ClientePortalSat.SanearYRecortar(mensaje, password);
            string diag = await DiagAsync(diagnostico, "login");
            return ResultadoVisor.Fallo(4, AyudasContabilidad.ConDiagnostico(sano, diag));
        }
        // From here on, work continues in the first page that is on the visor host, not in the
        // page that was passed in.
        pagina = contexto.Pages.First(p => AyudasVisorSat.EsHostVisor(p.Url));
        try { await pagina.WaitForLoadStateAsync(LoadState.Load, new PageWaitForLoadStateOptions { Timeout = 20_000 }); }
        catch (TimeoutException) { /* se sigue: cada parte tiene sus propias esperas */ }

        // La pantalla del visor ya existe: a partir de aquí las partes (facturas y nómina) no
        // abortan la descarga, sino que se recogen en los fallos de la respuesta.
        fijarPaso(5);
        var acum = new Acumulado();
        // Timing out while waiting for the roles does not stop the facturas. The missing roles
        // show up later as a null JsonRfcAmpliado.
        try { await captura.EsperarRolesAsync(EsperaCapturasMs, ct); }
        catch (OperationCanceledException) { /* se sigue sin los roles */ }
        (pagina, acum.DiagFacturas) = await ParteAsync(
            contexto, pagina, acum.FallosFacturas, ct, diagnostico, "facturas",
            () => LeerFacturasAsync(contexto, pagina, consulta.Ejercicios, acum, captura,
                esperaMs, ct));

        /*
         * Nomina: solo si el contribuyente es patron (RFCAmpliado).
         * El rol se lee de la respuesta del propio visor, que es de la sesion, no de la cuenta:
         * el visor nunca muestra a la vez lo del patron y lo del trabajador.
         */
        RolesVisor roles = LectorVisorFacturas.ClasificarRoles(captura.JsonRfcAmpliado);
        // Null is checked first, so "no response" and "response with no recognised role" produce
        // different avisos.
        if (captura.JsonRfcAmpliado == null)
            acum.Avisos.Add("No se leyeron los roles del contribuyente (RFCAmpliado); no se consultó la nómina.");
        else if (roles == default)
            acum.Avisos.Add("No se leyeron los roles del SAT; no se consultó la nómina.");
        else if (roles == RolesVisor.Patron)
        {
            // La captura se reinicia antes de la nómina.
            captura.ReiniciarRastro();
            // Los mismos ejercicios que las facturas; si no se leyeron, los pedidos.
            IReadOnlyList<int> ejerciciosNomina = acum.Ejercicios ?? AyudasVisorSat.EjerciciosAConsultar(consulta.Ejercicios, null);
            (pagina, acum.DiagNomina) = await ParteAsync(
                contexto, pagina, acum.FallosNomina, ct, diagnostico, "nomina",
                () => LeerNominaAsync(contexto, pagina, ejerciciosNomina, acum, captura,
                    esperaMs, ct));
        }

        return ArmarResultado(acum, captura.JsonPeriodos, captura.JsonRfcAmpliado, password);
    }

    /// <summary>
    /// Corre una parte del visor: un error y el diagnóstico se acumulan en sus fallos; y, pase
    /// lo que pase, se recupera la página para la siguiente.
    /// </summary>
    static async Task<(IPage Pagina, string? Diag)> ParteAsync(
        IBrowserContext contexto, IPage pagina, List<string> fallos, CancellationToken ct,
        Func<string, Task<string>>? diagnostico, string nombre, Func<Task<IPage>> parte)
    {
        try
        {
            // The page is replaced only when the part finishes. After a throw, the recovery below
            // picks the page.
            pagina = await parte();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token becomes "Tiempo agotado". Any other
            // OperationCanceledException is reported by type and message like any other error.
            fallos.Add("Tiempo agotado.");
        }
        catch (Exception ex)
        {
            fallos.Add($"{ex.GetType().Name}: {PrimeraLinea(ex.Message)}");
        }
        // Diagnostics are taken whenever the part has fallos, including fallos added inside the
        // part without a throw.
        string? diag = fallos.Count > 0 ? await DiagAsync(diagnostico, nombre) : null;
        // La página actual pudo cerrarse (redirección cross-origin): se toma la última viva.
        pagina = contexto.Pages.LastOrDefault(p => !p.IsClosed && AyudasVisorSat.EsHostVisor(p.Url))
            ?? contexto.Pages.LastOrDefault(p => !p.IsClosed)
            ?? pagina;
        return (pagina, diag);
    }

    static ResultadoVisor ArmarResultado(Acumulado acum, string? jsonPeriodos, string? jsonRfc, string password)
    {
        string? fallosFacturas = FallosUnidos(acum.FallosFacturas);
        string? fallosNomina = FallosUnidos(acum.FallosNomina);
        // El diagnóstico va con el fallo de cada parte; los avisos se enmascaran aparte.
        if (fallosFacturas != null)
            fallosFacturas = AyudasContabilidad.ConDiagnostico(
                ClientePortalSat.SanearYRecortar(fallosFacturas, password), acum.DiagFacturas);
        if (fallosNomina != null)
            fallosNomina = AyudasContabilidad.ConDiagnostico(
                ClientePortalSat.SanearYRecortar(fallosNomina, password), acum.DiagNomina);
        string? avisos = acum.Avisos.Count == 0
            ? null : ClientePortalSat.SanearYRecortar(string.Join(" | ", acum.Avisos), password);
        int? paso = null;
        // When nothing was read, step 5 is reported and every non-empty reason is gathered into
        // the avisos so the result explains itself.
        bool nada = AyudasVisorSat.NadaLeido(acum.Facturas.Count, acum.Nomina.Count,
            fallosFacturas != null || fallosNomina != null);
        if (nada)
        {
            paso = 5;
            string?[] motivos = [fallosFacturas, fallosNomina, avisos];
            avisos = ClientePortalSat.SanearYRecortar(
                "No se leyó nada del visor. " + string.Join(" | ", motivos.Where(x => !string.IsNullOrEmpty(x))),
                password);
        }

        return new ResultadoVisor(jsonPeriodos, jsonRfc,
            acum.Facturas.ToList(), acum.Nomina.ToList(),
            fallosFacturas, fallosNomina, paso, avisos);
    }

    /* ------------------------------ facturas ------------------------------ */

    /// <summary>
    /// Lee el visor de facturas: por cada ejercicio ofrecido y cada combinación de sentido y
    /// tipo, marca los radios, pulsa CONSULTAR y captura por red la respuesta
    /// (<c>ConsultaIngresoEgreso</c>).
    /// </summary>
    static async Task<IPage> LeerFacturasAsync(
        IBrowserContext contexto, IPage pagina, IReadOnlyList<int> pedidos, Acumulado acum,
        CapturaVisor captura, int esperaMs, CancellationToken ct)
    {
        // El modal informativo tapa los controles y ensucia el texto de la página.
        await CerrarModalesAsync(pagina, ct);

        // "Ir al visor de facturas emitidas y recibidas" solo está si se viene de la entrada;
        // si no está, se va al visor por su URL.
        var enlaceVisor = pagina.Locator(
            "a:has-text(\"visor de facturas emitidas y recibidas\"), a[href=\"/Home\"]").First;
        // Defaults to the current page. If the link is absent or does not reach /Home on the visor
        // host, the next block navigates there by URL.
        var destino = pagina;
        if (await PresenteAsync(enlaceVisor, 20_000))
        {
            destino = await SeguirDestinoAsync(contexto, pagina,
                () => ClicVetadoAsync(enlaceVisor, "la opción \"visor de facturas emitidas y recibidas\""), 20_000, ct);
        }
        if (!AyudasVisorSat.EsHostVisor(destino.Url) || !AyudasVisorSat.EsRuta(destino.Url, "/Home"))
        {
            await destino.GotoAsync("https://ptcvisorcfdiingegr.clouda.sat.gob.mx/Home",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = TopeNavegacionMs });
            await EsperarReposoAsync(destino, ct);
        }
        pagina = destino;

        await CerrarModalesAsync(pagina, ct);

        var selectorEjercicio = pagina.Locator("#cmbEjercicio");
        if (!await PresenteAsync(selectorEjercicio, esperaMs))
        {
            throw new ClientePortalSat.PasoFallo(
                $"El visor de facturas no mostró el selector de ejercicio (#cmbEjercicio) en {esperaMs / 1000} s (página: {Url(pagina)}).");
        }
        // Los ejercicios que ofrece el visor se leen de la respuesta ConsultaPeriodos y de las
        // opciones del combo; los pedidos que no esten se avisan y no se intentan. Si el visor
        // no informo nada, se consultan los pedidos sin filtrar.
        await captura.EsperarPeriodosAsync(15_000, ct);
        var opcionesInformadas = await OpcionesComboAsync(selectorEjercicio);
        IReadOnlyList<int>? ofrecidos = AyudasVisorSat.EjerciciosOfrecidos(captura.JsonPeriodos, opcionesInformadas);
        IReadOnlyList<int> ejercicios = AyudasVisorSat.EjerciciosAConsultar(pedidos, ofrecidos);
        // This is stored before the empty check. An empty list therefore reaches the nómina, and
        // LeerNominaAsync throws on it. If the facturas part throws before this line, Ejercicios
        // stays null and the nómina falls back to the requested ejercicios.
        acum.Ejercicios = ejercicios;   // la nomina usa los mismos ejercicios
        if (ofrecidos == null)
            acum.Avisos.Add("No se supo qué ejercicios ofrece el visor; se pidieron los indicados.");
        if (ejercicios.Count == 0)
        {
            acum.Avisos.Add("El visor no ofrece ninguno de los ejercicios pedidos (" +
                string.Join(", ", pedidos) + "); no se consultaron facturas.");
            return pagina;
        }
        var tipos = await TiposDeComprobanteAsync(pagina);
        if (tipos.Count == 0)
        {
            throw new ClientePortalSat.PasoFallo(
                $"El visor de facturas no ofrece tipos de comprobante (rbTipoCFDI) (página: {Url(pagina)}).");
        }

        var combinaciones = AyudasVisorSat.CombinacionesFacturas(ejercicios, tipos);
        bool primera = true;
        bool visorSilencioso = false;
        // Se agrupa por ejercicio para elegirlo en #cmbEjercicio una sola vez por grupo.
        foreach (var grupo in combinaciones.GroupBy(c => c.Ejercicio))
        {
            // Once one consulta reports a stalled visor, both loops stop, including the remaining
            // ejercicios.
            if (visorSilencioso) break;
            ct.ThrowIfCancellationRequested();
            try
            {
                await selectorEjercicio.SelectOptionAsync(grupo.Key.ToString(),
                    new LocatorSelectOptionOptions { Timeout = 15_000 });
            }
            catch (Exception ex) when (EsFalloDeParte(ex, ct))
            {
                acum.FallosFacturas.Add($"Ejercicio {grupo.Key}: no se pudo elegir en #cmbEjercicio ({PrimeraLinea(ex.Message)}).");
                // Skips every combination of this ejercicio, because none can be consulted with
                // the wrong year selected.
                continue;
            }
            foreach (var c in grupo)
            {
                if (visorSilencioso) break;
                ct.ThrowIfCancellationRequested();
                // primera is shared across all groups, so the 2 s pause goes between consultas and
                // never before the first. Five consultas cost four pauses, 8 s in total.
                if (!primera) await Task.Delay(AyudasVisorSat.PausaEntreConsultasMs, ct);
                primera = false;
                try
                {
                    visorSilencioso = await ConsultarCombinacionAsync(pagina, c, acum, ct);
                }
                catch (Exception ex) when (EsFalloDeParte(ex, ct))
                {
                    acum.FallosFacturas.Add($"{c.Descripcion}: {PrimeraLinea(ex.Message)}");
                }
            }
        }

        return pagina;
    }

    /// <summary>
    /// Una consulta: los dos radios, el botón CONSULTAR y la respuesta.
    /// Devuelve <c>true</c> si el visor no respondió y no conviene seguir con las demás
    /// combinaciones.
    /// </summary>
    static async Task<bool> ConsultarCombinacionAsync(IPage pagina, CombinacionVisor c, Acumulado acum, CancellationToken ct)
    {
        await MarcarRadioAsync(pagina, "rbEmiRec", c.LetraSentido);
        await MarcarRadioAsync(pagina, "rbTipoCFDI", c.Tipo);
        await Task.Delay(500, ct);

        var boton = pagina.Locator("button:visible").Filter(
            new LocatorFilterOptions { HasTextRegex = new Regex(@"^\s*consultar\s*$", RegexOptions.IgnoreCase) }).First;
        // If CONSULTAR is not available within 5 s, the combination is skipped with no fallo, and
        // the other combinations continue.
        if (!await BotonDisponibleAsync(boton, 5_000, ct))
        {
            return false;
        }
        // Los toasts de la consulta anterior quedan unos segundos: si siguen, la respuesta
        // que se espere aquí sería la vieja.
        await EsperarSinAvisosAsync(pagina, 8_000, ct);
        // The "No tiene facturas" toasts are counted before the click, so only a toast that
        // appears afterwards counts as the answer to this consulta.
        int avisosAntes = await ContarAvisosSinFacturasAsync(pagina);

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        // Playwright response event when TrySetResult fires.
        var respuesta = new TaskCompletionSource<IResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a POST to Bridge/ConsultaIngresoEgreso counts; TrySetResult keeps the first match,
        // so later responses in the same consulta are ignored.
        void Al(object? _, IResponse r)
        {
            if (r.Request.Method == "POST" && r.Url.Contains("Bridge/ConsultaIngresoEgreso", StringComparison.OrdinalIgnoreCase))
                respuesta.TrySetResult(r);
        }
        // The handler is attached before the click, so a response that arrives while the click is
        // still returning is not missed.
        pagina.Response += Al;
        bool sinFacturas = false;
        try
        {
            await ClicVetadoAsync(boton, $"el botón CONSULTAR ({c.Descripcion})");
            // Vence por reloj de pared, no contando iteraciones.
            var limite = DateTime.UtcNow.AddMilliseconds(TopeConsultaMs);
            while (!respuesta.Task.IsCompleted && DateTime.UtcNow < limite)
            {
                ct.ThrowIfCancellationRequested();
                int avisosAhora = await ContarAvisosSinFacturasAsync(pagina);
                if (AyudasVisorSat.HayAvisoNuevo(avisosAntes, avisosAhora))
                {
                    // After a new "No tiene facturas" toast, the response still gets up to 5 s; if
                    // it has not arrived by then, the consulta is marked as having no facturas.
                    await Task.WhenAny(respuesta.Task, Task.Delay(5000, ct));
                    sinFacturas = !respuesta.Task.IsCompleted;
                    break;
                }
                await Task.WhenAny(respuesta.Task, Task.Delay(500, ct));
            }
        }
        finally
        {
            // Unsubscribed in finally, so a throw from the click or from cancellation leaves no
            // handler on the page for later consultas.
            pagina.Response -= Al;
        }
        // Only TrySetResult ever completes the task, so not completing successfully means no
        // matching response arrived before the 60 s limit or the break.
        if (!respuesta.Task.IsCompletedSuccessfully)
        {
            // Sin respuesta: si cuenta como fallo, el visor quedó atorado y no se consultan las
            // demás combinaciones; si no, se sigue con la siguiente.
            if (AyudasVisorSat.SinRespuestaEsFallo(sinFacturas))
            {
                // TopeConsultaMs / 1000 gives 60, so the message reads "60 s".
                acum.FallosFacturas.Add($"el visor no respondió en {TopeConsultaMs / 1000} s ({c.Descripcion}); " +
                    "no se consultaron las demás combinaciones.");
                return true;
            }
            return false;
        }
        // The task has already completed here, so Result returns at once without blocking.
        var resp = respuesta.Task.Result;
        if (!resp.Ok)
        {
            acum.FallosFacturas.Add($"{c.Descripcion}: el visor respondió {resp.Status}.");
            return false;
        }
        string cuerpo = await resp.TextAsync();
        if (string.IsNullOrWhiteSpace(cuerpo))
        {
            acum.FallosFacturas.Add($"{c.Descripcion}: el visor respondió sin contenido.");
            return false;
        }
        acum.Facturas.Add(new RespuestaFacturasVisor(c.Ejercicio, c.Sentido, c.Tipo, cuerpo));
        return false;
    }

    /// <summary>
    /// Marca un radio por nombre y valor. <c>CheckAsync</c> necesita que el control sea
    /// "visible": en este visor el input está oculto (su etiqueta lleva el estilo). Si el
    /// check falla por eso, se pulsa la etiqueta (<c>for=id</c>), que es como el sitio se
    /// usa a mano.
    /// </summary>
    static async Task MarcarRadioAsync(IPage pagina, string nombre, string valor)
    {
        var radio = pagina.Locator($"input[type=radio][name=\"{nombre}\"][value=\"{valor}\"]").First;
        try
        {
            await radio.CheckAsync(new LocatorCheckOptions { Timeout = 15_000 });
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            string? id = await radio.GetAttributeAsync("id", new LocatorGetAttributeOptions { Timeout = 3_000 });
            // With no id there is no label to click, and the original Playwright or timeout error
            // is rethrown.
            if (string.IsNullOrEmpty(id)) throw;
            await ClicVetadoAsync(pagina.Locator($"label[for=\"{id}\"]").First, $"la etiqueta del radio {nombre}={valor}");
        }
    }

    static async Task<List<string>> TiposDeComprobanteAsync(IPage pagina)
    {
        try
        {
            // Only distinct, non-empty values are kept. An empty list makes the caller stop the
            // facturas part.
            string json = await pagina.Locator("input[type=radio][name=\"rbTipoCFDI\"]")
                .EvaluateAllAsync<string>("els => JSON.stringify(els.map(e => e.value))");
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.EnumerateArray()
                .Select(x => x.GetString() ?? "")
                .Where(v => v.Length > 0)
                .Distinct()
                .ToList();
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Avisos estilo "No tiene facturas" del visor (toast-message).</summary>
    static async Task<int> ContarAvisosSinFacturasAsync(IPage pagina)
    {
        try
        {
            string[] textos = (await pagina.Locator(".toast-message").AllInnerTextsAsync()).ToArray();
            // Errors count as zero toasts, so no new toast is detected while the page cannot be
            // read.
            return textos.Count(t => t.Contains("No tiene facturas", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return 0; }
    }

    // Opciones del combo (cmbEjercicio): sus textos son lo que el visor ofrece.
    static async Task<List<string>> OpcionesComboAsync(ILocator combo)
    {
        try
        {
            return (await combo.Locator("option").AllInnerTextsAsync()).ToList();
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return []; }
    }

    /// <summary>Un error cuenta como fallo de la parte salvo que sea la cancelación pedida.</summary>
    static bool EsFalloDeParte(Exception ex, CancellationToken ct) =>
        ex is not OperationCanceledException || !ct.IsCancellationRequested;

    /// <summary>Espera a que los toasts del visor desaparezcan (con tope; si no, sigue).</summary>
    static async Task EsperarSinAvisosAsync(IPage pagina, int ms, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // An unreadable page ends the wait, the same as having no toasts.
                if (await pagina.Locator(".toast-message").CountAsync() == 0) break;
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { break; }
            await Task.Delay(500, ct);
        }
    }

    /* -------------------------------- nómina -------------------------------- */

    static async Task<IPage> LeerNominaAsync(
        IBrowserContext contexto, IPage pagina, IReadOnlyList<int> ejercicios, Acumulado acum,
        CapturaVisor captura, int esperaMs, CancellationToken ct)
    {
        // Un ejercicio que falla se anota y no aborta los demás.
        if (ejercicios.Count == 0)
            throw new ClientePortalSat.PasoFallo("El visor no ofrece ninguno de los ejercicios pedidos.");

        bool primera = true;
        foreach (int ejercicio in ejercicios)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each ejercicio starts again from the nómina entry, so one ejercicio's navigation
                // does not leave the next one on the wrong screen.
                pagina = await IrAInicioNominaAsync(contexto, pagina, primera, captura, esperaMs, ct);
                // primera is cleared only after the entry succeeds, so if the first entry fails,
                // the next ejercicio tries again through Index.
                primera = false;
                await LeerEjercicioNominaAsync(contexto, pagina, ejercicio, acum, esperaMs, ct);
            }
            catch (Exception ex) when (EsFalloDeParte(ex, ct))
            {
                acum.FallosNomina.Add($"Ejercicio {ejercicio}: {PrimeraLinea(ex.Message)}");
                // After a failure, work continues in the last live visor page, which may be a tab
                // opened during the failed attempt.
                pagina = contexto.Pages.LastOrDefault(p => !p.IsClosed && AyudasVisorSat.EsHostVisor(p.Url))
                    ?? pagina;
            }
        }
        return pagina;
    }

    /// <summary>
    /// Va al inicio de la consulta de nómina. La primera vez entra por <c>Index</c> y sigue la
    /// opción de la nómina para el patrón; las vueltas siguientes son directas. Cualquier desvío
    /// al visor del trabajador es un fallo: no se reintenta ahí.
    /// </summary>
    static async Task<IPage> IrAInicioNominaAsync(
        IBrowserContext contexto, IPage pagina, bool primera, CapturaVisor captura,
        int esperaMs, CancellationToken ct)
    {
        // Set before any navigation, so even an entry that fails early counts as having visited
        // the nómina.
        captura.VisitoNomina = true;   // el reporte distingue 'bloqueo' de 'no paso'
        var destino = pagina;
        if (primera)
        {
            await pagina.GotoAsync("https://ptcvisorcfdiingegr.clouda.sat.gob.mx/Index",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = TopeNavegacionMs });
            await EsperarReposoAsync(pagina, ct);
            await CerrarModalesAsync(pagina, ct);
            var enlace = pagina.Locator(
                "a:has-text(\"nómina para el patrón\"), a[href*=\"ptscdanvisoret\"]").First;
            if (await PresenteAsync(enlace, 20_000))
            {
                destino = await SeguirDestinoAsync(contexto, pagina, () => ClicVetadoAsync(enlace, "la opción \"nómina para el patrón\""), 20_000, ct);
            }
        }
        if (primera)
        {
            // Si este era el arranque con Index, hay una redirección en curso: se espera a que
            // la página se asiente antes de decidir de dónde seguir.
            await EsperarFinDeRedireccionAsync(destino, esperaMs, ct);
        }

        // Si el acceso volvió al inicio de sesión del SAT, la sesión no sirve: no se reintenta.
        if (DiagnosticoPortal.EsHostDeInicioDeSesion(Seguro(() => destino.Url)))
            throw new ClientePortalSat.PasoFallo(
                $"el acceso a la nómina volvió al inicio de sesión del SAT (página: {Url(destino)}); no se reintenta.");

        // Checked before any further Goto, so the worker's visor is never used as a starting
        // point.
        ExigirNoTrabajador(destino);
        if (AyudasVisorSat.DebeIrAInicioNomina(primera, destino.Url))
        {
            try
            {
                await destino.GotoAsync(AyudasVisorSat.UrlParaEntrarANomina(primera),
                    new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = TopeNavegacionMs });
            }
            catch (PlaywrightException) when (primera)
            {
                /*
                 * En el primer arranque el Goto manual puede abortarse cuando el servidor redirige
                 * otra vez por su cuenta antes de que el Goto termine: el redirect automatico lleva
                 * adelante la misma navegacion, y se toma ese destino.
                 */
            }
            // The redirect wait is repeated after the manual Goto, because on the first entry that
            // Goto can start a new chain of redirects.
            if (primera) await EsperarFinDeRedireccionAsync(destino, esperaMs, ct);
            await EsperarReposoAsync(destino, ct);
        }
        else if (!primera)
        {
            // La página ya está en el inicio: no se navega.
            await EsperarReposoAsync(destino, ct);
        }
        return destino;
    }

    /// <summary>
    /// Espera a que la página deje de ir rumbo a la nómina (p. ej. Index → RedirectMenu.aspx →
    /// SSO rumbo al visor del patrón), con tope. Sin esto, el Goto a Index superponía su
    /// navegación a la redirección automática y abortaba con ERR_ABORTED.
    /// </summary>
    static async Task EsperarFinDeRedireccionAsync(IPage pagina, int esperaMs, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        while (DateTime.UtcNow < limite && AyudasVisorSat.EnTransitoHaciaNomina(Seguro(() => pagina.Url)))
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(500, ct);
        }
        await EsperarReposoAsync(pagina, ct);
    }

    /// <summary>
    /// Catches every exception and returns null instead.
    /// </summary>
    static string? Seguro(Func<string> f) { try { return f(); } catch { return null; } }

    /* La nómina para el patrón vive en su propio dominio; la del trabajador, en otro
       (ptscdanvisorpf). Que una navegación acabe ahí es un fallo. */
    static void ExigirNoTrabajador(IPage pagina)
    {
        if (AyudasVisorSat.EsHostTrabajador(pagina.Url))
            throw new ClientePortalSat.PasoFallo(
                "el enlace llevó al visor del trabajador (ptscdanvisorpf); no se navega ahí.");
    }

    /// <summary>
    /// Lee un ejercicio de la nómina desde el formulario de la consulta: radio "Todos los
    /// meses", ejercicio, Consultar → acumulado anual (<c>Constancia</c>), Detalle anual
    /// (<c>Consulta</c>) y mensual (<c>DetalleMensualCFDIParametros</c>), y el PDF del detalle.
    /// </summary>
    static async Task LeerEjercicioNominaAsync(
        IBrowserContext contexto, IPage pagina, int ejercicio, Acumulado acum, int esperaMs, CancellationToken ct)
    {
        await CerrarModalesAsync(pagina, ct);

        var radioGlobal = pagina.Locator("input[type=radio][name=\"TipoConsulta\"][value=\"0\"]").First;
        if (!await PresenteAsync(radioGlobal, esperaMs))
        {
            // Checked before the PasoFallo so a cancelled run surfaces as cancellation, not as a
            // missing form; PresenteAsync does not observe the token.
            ct.ThrowIfCancellationRequested();
            throw new ClientePortalSat.PasoFallo(
                $"el visor de nómina no mostró la consulta (TipoConsulta) en {esperaMs / 1000} s (página: {Url(pagina)}).");
        }
        await radioGlobal.CheckAsync(new LocatorCheckOptions { Timeout = 15_000 });
        await pagina.Locator("#Ejercicio").SelectOptionAsync(ejercicio.ToString(),
            new LocatorSelectOptionOptions { Timeout = 15_000 });
        await Task.Delay(1_000, ct);   // se da tiempo a que el visor reaccione al cambio de ejercicio

        var consultar = Boton(pagina, "consultar");
        // The click may open a new tab; the following steps work on whatever page it led to.
        pagina = await SeguirDestinoAsync(contexto, pagina, () => ClicVetadoAsync(consultar, $"el botón Consultar de la nómina ({ejercicio})"), 15_000, ct);
        ExigirNoTrabajador(pagina);

        // Si el Consultar cayo en una pagina de error del visor o no llega al acumulado anual,
        // se falla con el mensaje que escribio el visor, si lo hay.
        if (!await EsperarRutaAsync(pagina, "/Home/Constancia", 60_000, ct))
        {
            // The text of the last modal closed is taken as the visor's own error message.
            string? toast = await CerrarModalesAsync(pagina, ct);
            throw new ClientePortalSat.PasoFallo(toast is { Length: > 0 }
                ? $"el visor de nómina respondió \"{Recortar(toast)}\" y no mostró el acumulado anual."
                : $"no se llegó al acumulado anual de nómina (página: {Url(pagina)}).");
        }

        // Captured before the try, so the annual total survives any failure in the detail steps
        // that follow.
        string htmlAcumulado = await pagina.ContentAsync();
        string? htmlDetalle = null;
        byte[]? pdf = null;

        try
        {
            await CerrarModalesAsync(pagina, ct);
            var detalleAnual = Boton(pagina, "detalle anual");
            if (!await PresenteAsync(detalleAnual, esperaMs))
            {
                ct.ThrowIfCancellationRequested();
                throw new ClientePortalSat.PasoFallo(
                    $"no apareció el botón Detalle anual en {esperaMs / 1000} s (página: {Url(pagina)}).");
            }

            pagina = await SeguirDestinoAsync(contexto, pagina, () => ClicVetadoAsync(detalleAnual, "el botón Detalle anual"), 15_000, ct);
            ExigirNoTrabajador(pagina);

            if (!await EsperarRutaAsync(pagina, "/Home/Consulta", 60_000, ct))
                throw new ClientePortalSat.PasoFallo($"no se llegó al detalle anual (página: {Url(pagina)}).");

            await CerrarModalesAsync(pagina, ct);

            var detalleMensual = Boton(pagina, "detalle mensual");
            if (!await PresenteAsync(detalleMensual, esperaMs))
            {
                ct.ThrowIfCancellationRequested();
                throw new ClientePortalSat.PasoFallo(
                    $"no apareció el botón Detalle mensual en {esperaMs / 1000} s (página: {Url(pagina)}).");
            }
            pagina = await SeguirDestinoAsync(contexto, pagina, () => ClicVetadoAsync(detalleMensual, "el botón Detalle mensual"), 15_000, ct);
            ExigirNoTrabajador(pagina);

            if (!await EsperarRutaAsync(pagina, "/Home/DetalleMensualCFDIParametros", 60_000, ct))
                throw new ClientePortalSat.PasoFallo($"no se llegó al detalle mensual (página: {Url(pagina)}).");

            htmlDetalle = await pagina.ContentAsync();
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException or ClientePortalSat.PasoFallo)
        {
            // El acumulado anual ya se leyó: se conserva y solo se anota que no se llegó al detalle.
            acum.FallosNomina.Add($"Ejercicio {ejercicio}: detalle mensual: {PrimeraLinea(ex.Message)} (página: {Url(pagina)})");
        }

        // Con el detalle mensual a la vista, se baja su PDF.
        if (htmlDetalle != null)
        {
            try
            {
                pdf = await DescargarPdfAsync(pagina);
                if (pdf == null) acum.Avisos.Add($"Nómina {ejercicio}: el visor no entregó el PDF del detalle mensual.");
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException or ClientePortalSat.PasoFallo)
            {
                acum.Avisos.Add($"Nómina {ejercicio}: no se pudo bajar el PDF del detalle mensual ({PrimeraLinea(ex.Message)}).");
            }
        }
        // Recorded whenever the annual total was read; htmlDetalle and pdf may be null.
        acum.Nomina.Add(new NominaVisorLeida(ejercicio, htmlAcumulado, htmlDetalle, pdf));
    }

    /// <summary>Pulsa el ícono PDF del detalle y devuelve la descarga normalizada.</summary>
    static async Task<byte[]?> DescargarPdfAsync(IPage pagina)
    {
        var icono = pagina.Locator("img.icono-pdf").First;
        // A missing icon returns null, and the caller reports it as an aviso, not a fallo.
        if (!await PresenteAsync(icono, 10_000)) return null;
        var descarga = await pagina.RunAndWaitForDownloadAsync(
            () => ClicVetadoAsync(icono, "el ícono \"Descargar comprobante en PDF\""),
            new PageRunAndWaitForDownloadOptions { Timeout = 60_000 });
        await using var flujo = await descarga.CreateReadStreamAsync();
        if (flujo == null) return null;
        using var memoria = new MemoryStream();
        await flujo.CopyToAsync(memoria);
        return ValidadorPdf.Normalizar(memoria.ToArray());
    }

    /// <summary>
    /// The whole visible text must equal the given label, case-insensitive, with surrounding spaces
    /// allowed. "detalle anual" matches " Detalle Anual " but not "Ver detalle anual".
    /// </summary>
    static ILocator Boton(IPage pagina, string texto) =>
        pagina.Locator("button:visible, input[type=submit]:visible").Filter(
            new LocatorFilterOptions { HasTextRegex = new Regex(@"^\s*" + Regex.Escape(texto) + @"\s*$", RegexOptions.IgnoreCase) }).First;

    /// <summary>
    /// Pulsa un elemento solo si su texto, enlace y onclick no están vetados; si no se puede
    /// leer, no se pulsa.
    /// </summary>
    internal static async Task ClicVetadoAsync(ILocator elemento, string que)
    {
        string texto, href, onclick;
        try
        {
            // The text used for the veto joins innerText, value, title, aria-label and alt,
            // dropping the empty ones, so icon-only controls are checked by their alt or title.
            string json = await elemento.EvaluateAsync<string>(
                "e => JSON.stringify({ t: [e.innerText, e.value, e.getAttribute('title'), e.getAttribute('aria-label'), e.getAttribute('alt')].filter(x => x).join(' '), h: e.getAttribute('href') || '', o: e.getAttribute('onclick') || '' })",
                null, new LocatorEvaluateOptions { Timeout = 10_000 });
            using var doc = JsonDocument.Parse(json);
            texto = doc.RootElement.GetProperty("t").GetString() ?? "";
            href = doc.RootElement.GetProperty("h").GetString() ?? "";
            onclick = doc.RootElement.GetProperty("o").GetString() ?? "";
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException or JsonException)
        {
            // An element whose text cannot be read is never clicked.
            throw new ClientePortalSat.PasoFallo(
                $"{que}: no se pudo leer el texto del elemento para el veto; no se pulsa ({PrimeraLinea(ex.Message)}).");
        }
        // The veto covers the text, href and onclick, so a harmless label over a vetoed link is
        // still refused.
        if (AyudasVisorSat.Vetado(texto, href, onclick))
            throw new ClientePortalSat.PasoFallo(
                $"{que}: el elemento dice \"{Recortar(texto.Replace("\n", " ").Trim())}\" y está vetado; no se pulsa.");
        await elemento.ClickAsync(new LocatorClickOptions { Timeout = 15_000 });
    }

    /// <summary>
    /// Cierra los modales informativos visibles (hasta cuatro rondas) y devuelve el texto del
    /// último que se cerró.
    /// </summary>
    internal static async Task<string?> CerrarModalesAsync(IPage pagina, CancellationToken ct)
    {
        string? ultimo = null;
        // Each round closes at most one modal and then counts again, because closing one changes
        // the indexes of the rest. At most four modals are closed in one call.
        for (int ronda = 0; ronda < 4; ronda++)
        {
            ct.ThrowIfCancellationRequested();
            bool cerrado = false;
            try
            {
                var modales = pagina.Locator(".modal:visible, [role=dialog]:visible");
                int total = await modales.CountAsync();
                for (int m = 0; m < total; m++)
                {
                    var modal = modales.Nth(m);
                    var controles = modal.Locator("button:visible, a.btn:visible, .close:visible, [data-dismiss=modal]:visible");
                    int n = await controles.CountAsync();
                    var lista = new List<(string Texto, bool EsCierre)>();
                    for (int i = 0; i < n; i++)
                    {
                        var control = controles.Nth(i);
                        string texto = ((await control.InnerTextAsync(new LocatorInnerTextOptions { Timeout = 3_000 })) ?? "").Trim();
                        bool esCierre = await control.EvaluateAsync<bool>(
                            "e => e.classList.contains('close') || e.getAttribute('data-dismiss') === 'modal'",
                            null, new LocatorEvaluateOptions { Timeout = 3_000 });
                        lista.Add((texto, esCierre));
                    }
                    // A negative index means the modal has no control accepted as a close; it is
                    // left open and the next modal is tried.
                    int elegido = AyudasVisorSat.ElegirControlCierre(lista);
                    if (elegido >= 0)
                    {
                        // The modal's text is read before the click, because it is gone once the
                        // modal closes.
                        ultimo = ((await modal.InnerTextAsync(new LocatorInnerTextOptions { Timeout = 3_000 })) ?? "").Replace("\n", " ").Trim();
                        await ClicVetadoAsync(controles.Nth(elegido), $"el modal informativo (botón \"{lista[elegido].Texto}\")");
                        cerrado = true;
                        await Task.Delay(800, ct);
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException or ClientePortalSat.PasoFallo)
            {
                // Any error ends the rounds, including a close button refused by the veto, and the
                // modals found so far stay as they are.
                break;
            }
            if (!cerrado) break;
        }
        try
        {
            // Waits up to 4 s for the body to lose 'modal-open', so the backdrop no longer covers
            // the controls; a timeout is ignored.
            await pagina.WaitForFunctionAsync("() => !document.body.classList.contains('modal-open')",
                null, new PageWaitForFunctionOptions { Timeout = 4_000 });
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
        return ultimo;
    }

    /// <summary>
    /// Pulsa y devuelve la página a la que se llegó: una pestaña nueva, la misma con otra URL o,
    /// si nada cambió en el tope, la de origen.
    /// </summary>
    static async Task<IPage> SeguirDestinoAsync(
        IBrowserContext contexto, IPage origen, Func<Task> clic, int esperaMs, CancellationToken ct)
    {
        // The set of pages is taken before the click. A page not in it wins over a URL change in
        // the original page.
        var antes = contexto.Pages.ToHashSet();
        string urlAntes = origen.Url;
        await clic();
        var tope = DateTime.UtcNow.AddMilliseconds(esperaMs);
        IPage? destino = null;
        while (DateTime.UtcNow < tope)
        {
            ct.ThrowIfCancellationRequested();
            var nueva = contexto.Pages.FirstOrDefault(p => !antes.Contains(p) && !p.IsClosed);
            if (nueva != null)
            {
                destino = nueva;
                break;
            }
            if (!origen.IsClosed && origen.Url != urlAntes)
            {
                destino = origen;
                break;
            }
            await Task.Delay(500, ct);
        }
        // If nothing changed within the limit, the original page is returned as if it were the
        // destination.
        destino ??= origen;
        try { await destino.WaitForLoadStateAsync(LoadState.DOMContentLoaded, new PageWaitForLoadStateOptions { Timeout = EsperaCapturasMs }); }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
        await EsperarReposoAsync(destino, ct);
        return destino;
    }

    /// <summary>Espera a que la página llegue a la ruta; falla pronto si cae en una página de error.</summary>
    static async Task<bool> EsperarRutaAsync(IPage pagina, string ruta, int ms, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            string url = Url(pagina);
            if (AyudasVisorSat.EsRuta(url, ruta))
            {
                await EsperarReposoAsync(pagina, ct);
                return true;
            }
            // Returns early on an error page instead of waiting the full time, so the caller can
            // report the visor's message.
            if (AyudasPortal.EsPaginaDeError(url)) return false;
            await Task.Delay(500, ct);
        }
        return false;
    }

    static async Task EsperarReposoAsync(IPage pagina, CancellationToken ct)
    {
        try { await pagina.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 20_000 }); }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
        // This fixed 3 s pause follows even a quick network idle, so every call costs at least 3
        // s.
        await Task.Delay(3000, ct);
    }

    /// <summary>
    /// Espera, con tope, a que el botón esté visible y habilitado. <c>false</c> si no llega a estarlo.
    /// </summary>
    static async Task<bool> BotonDisponibleAsync(ILocator boton, int ms, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        do
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await boton.CountAsync() > 0 && await boton.IsVisibleAsync() && await boton.IsEnabledAsync())
                    return true;
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
            await Task.Delay(250, ct);
        }
        while (DateTime.UtcNow < limite);
        return false;
    }

    static async Task<bool> PresenteAsync(ILocator locator, int ms)
    {
        try
        {
            // Attached, not visible, is enough, so hidden inputs such as the styled radios count
            // as present.
            await locator.First.WaitForAsync(new LocatorWaitForOptions { Timeout = ms, State = WaitForSelectorState.Attached });
            return true;
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { return false; }
    }

    static async Task<string> DiagAsync(Func<string, Task<string>>? diagnostico, string parte)
    {
        if (diagnostico == null) return "";
        // Any error in the diagnostic callback yields an empty string, so diagnostics never make a
        // part fail.
        try { return await diagnostico(parte); }
        catch { return ""; }
    }

    static string Url(IPage pagina)
    {
        // The URL is masked before it goes into messages, and an unreadable URL gives an empty
        // string.
        try { return DiagnosticoPortal.EnmascararUrl(pagina.Url); }
        catch { return ""; }
    }

    /// <summary>
    /// "Timeout 15000ms exceeded.\nCall log: ..." becomes "Timeout 15000ms exceeded.".
    /// </summary>
    static string PrimeraLinea(string mensaje) => mensaje.Split('\n')[0].Trim();

    /// <summary>
    /// Keeps at most the first 120 characters.
    /// </summary>
    static string Recortar(string texto) => texto.Length > 120 ? texto.Substring(0, 120) : texto;

    internal static string? FallosUnidos(List<string> fallos) =>
        fallos.Count != 0 ? string.Join(" | ", fallos) : null;

    /// <summary>
    /// One instance is shared by both parts and filled in place. ArmarResultado reads it once both
    /// parts have run.
    /// </summary>
    sealed class Acumulado
    {
        public IReadOnlyList<int>? Ejercicios;
        public string? DiagFacturas;
        public string? DiagNomina;
        public readonly List<RespuestaFacturasVisor> Facturas = new();
        public readonly List<NominaVisorLeida> Nomina = new();
        public readonly List<string> Avisos = new();
        public readonly List<string> FallosFacturas = new();
        public readonly List<string> FallosNomina = new();
    }
}
