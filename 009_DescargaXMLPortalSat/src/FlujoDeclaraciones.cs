using System.Text.Json;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.PortalSat;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

internal static class FlujoDeclaraciones
{
    private const int EsperaFormularioMs = 15_000;

    /// <summary>Recargas de la entrada, tras el primer intento, cuando el portal rebota con una página de error.</summary>
    private const int RecargasEntrada = 3;

    /// <summary>Pausa antes de cada intento completo: el portal rebota por sobrecarga, y la misma petición insistente no
    /// pasa; entre intentos no hay nada que hacer y el tiempo de espera manda.</summary>
    private const int PausaRecargaEntradaMs = 20_000;

    /// <summary>CargarEntradaAsync cuenta sus 30 s desde que termina cada Goto.</summary>
    private const int EsperaEntradaMs = 30_000;

    /// <summary>
    /// El flujo de declaraciones entero para los meses de la consulta; <paramref name="iniciarSesion"/> es el
    /// inicio de sesión con e.firma ya ensamblado por ClientePortalSat.
    /// </summary>
    /// <remarks>
    /// El inicio de sesión corre UNA vez y los periodos se consultan en bucle en el
    /// portal ya autenticado. Un tropiezo a media consulta se reporta con el paso 5,
    /// de modo que los meses ya obtenidos no se pierden.
    /// </remarks>
    public static async Task<ResultadoDeclaraciones> EjecutarAsync(
        IBrowserContext contexto, IPage pagina,
        ConsultaDeclaraciones consulta, string password,
        Func<Task> iniciarSesion, Action<int> fijarPaso, int esperaRegresoMs, CancellationToken ct)
    {
        var perfil = PerfilesPortal.Para(consulta.Familia, true);

        fijarPaso(1);
        // El portal rebota la entrada con "Error interno del sistema" cuando está
        // sobrecargado; unos segundos después vuelve a responder, así que la carga
        // se reintenta en silencio antes de dar la consulta por perdida.
        var fallaCarga = await CargarEntradaAsync(contexto, pagina, perfil.Entrada, ct);
        if (fallaCarga != null)
            return ResultadoDeclaraciones.Fallo(1, ClientePortalSat.SanearYRecortar(fallaCarga, password));

        // INICIO DE SESIÓN
        await iniciarSesion();

        fijarPaso(4);
        // The deadline counts from the end of the login. Every open tab is checked because the
        // authenticated page may be one other than the first.
        var limite = DateTime.UtcNow.AddMilliseconds(esperaRegresoMs);
        var regreso = false;
        while (DateTime.UtcNow < limite && !regreso)
        {
            ct.ThrowIfCancellationRequested();
            regreso = AyudasDeclaraciones.RegresoAlPortal(contexto.Pages.Select(p => p.Url), perfil.HostRegreso);
            if (!regreso) await Task.Delay(500, ct);
        }
        if (!regreso)
        {
            var causaE = await ClientePortalSat.TextosDeErrorAsync(contexto);
            var mensajeE = $"No se regresó al portal de declaraciones en {esperaRegresoMs / 1000} s (¿e.firma rechazada?).";
            if (causaE.Length > 0) mensajeE += " Mensaje del SAT: " + causaE;
            return ResultadoDeclaraciones.Fallo(4, ClientePortalSat.SanearYRecortar(mensajeE, password));
        }
        // La página autenticada puede no ser la 1.ª si en el flujo se abrieron pestañas extras.
        pagina = contexto.Pages.First(p => AyudasDeclaraciones.EsHostDeclaraciones(p.Url, perfil.HostRegreso));
        // Al volver al portal puede haber una recarga.
        try { await pagina.WaitForLoadStateAsync(LoadState.Load, new() { Timeout = PausaRecargaEntradaMs }); }
        catch (TimeoutException) { }

        fijarPaso(5);

        // Both lists change only after a month's full fetch succeeds, so a partial result never
        // lists a half-read month.
        var declaraciones = new List<DeclaracionLeida>();
        var consultados = new List<int>();
        foreach (var periodo in consulta.Periodos)
        {
            var nombre = AyudasDeclaraciones.NombrePeriodo(consulta.Ejercicio, periodo);
            // Cancellation between months is reported as a timed-out partial result instead of
            // throwing, so months already read still reach the caller.
            if (ct.IsCancellationRequested)
                return ParcialPorTropiezo(declaraciones, consultados, nombre + ": Tiempo agotado.", password);
            try
            {
                var hechas = await ConsultarPeriodoAsync(contexto, pagina, perfil, consulta, periodo, ct);
                declaraciones.AddRange(hechas);
                consultados.Add(periodo);
            }
            catch (OperationCanceledException)
            { return ParcialPorTropiezo(declaraciones, consultados, nombre + ": Tiempo agotado.", password); }
            catch (Exception ex)
            {
                // The portal's visible error text is read while the failing page is still open,
                // and only the first line of the exception is kept.
                var causaPeriodo = await ClientePortalSat.TextosDeErrorAsync(contexto);
                var detallePeriodo = PrimeraLinea(ex.Message);
                if (causaPeriodo.Length > 0) detallePeriodo += " Mensaje del SAT: " + causaPeriodo;
                return ParcialPorTropiezo(declaraciones, consultados, nombre + ": " + detallePeriodo, password);
            }
        }
        return new ResultadoDeclaraciones(declaraciones, consultados, null, null);
    }

    /// <summary>
    /// Entra a la URL de entrada y espera hasta 30 s a que aparezca el botón de e.firma
    /// (o lo que indique <paramref name="entradaLista"/>); si el portal rebota a una página
    /// de error, reintenta. null = listo; si no, el mensaje de la falla.
    /// </summary>
    internal static async Task<string?> CargarEntradaAsync(IBrowserContext contexto, IPage pagina, string entrada,
        CancellationToken ct, Func<IBrowserContext, Task<bool>>? entradaLista = null)
    {
        // Four attempts in all, the first plus three reloads, with a 20 s pause before each retry.
        // A fully bounced entry therefore costs a minute of pauses on top of the loads.
        const int intentos = RecargasEntrada + 1;
        var ultimaUrl = "";
        for (var i = 1; i <= intentos; i++)
        {
            // El rebote por sobrecarga no se supera insistiendo: dar aire primero.
            if (i > 1) await Task.Delay(PausaRecargaEntradaMs, ct);

            var fallida = false;
            // A Goto timeout or Playwright error marks the attempt as failed without setting
            // ultimaUrl, which keeps an earlier attempt's error URL, if any.
            try { await pagina.GotoAsync(entrada, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }); }
            catch (Exception ex) when (ex is TimeoutException || ex is PlaywrightException) { fallida = true; }

            // The 30 s window starts after each Goto returns, so load time is not counted; a
            // failed Goto skips the wait entirely.
            var inicio = DateTime.UtcNow;
            var limite = inicio.AddMilliseconds(EsperaEntradaMs);
            var listo = false;
            while (!fallida && !listo && DateTime.UtcNow < limite)
            {
                ct.ThrowIfCancellationRequested();
                // An error page in any open tab ends the attempt before the readiness probe runs,
                // so a tab bounced to an error counts as failed even when another tab shows the
                // e.firma button.
                var error = contexto.Pages.Select(p => p.Url).FirstOrDefault(AyudasPortal.EsPaginaDeError);
                if (error != null) { fallida = true; ultimaUrl = error; break; }

                listo = await (entradaLista?.Invoke(contexto) ?? HayBotonEfirmaAsync(contexto));
                if (!listo) await Task.Delay(500, ct);
            }

            if (!fallida) return null;
        }

        var ruta = AyudasPortal.RutaDe(ultimaUrl);
        return $"El portal respondió \"Error interno del sistema\" en la entrada {intentos} veces" +
            $"{(ruta.Length > 0 ? " (" + ruta + ")" : "")}; no se inició sesión.";
    }

    private static async Task<bool> HayBotonEfirmaAsync(IBrowserContext contexto)
    {
        foreach (var selector in AyudasPortal.SelectoresBotonEfirma)
            foreach (var marco in contexto.Pages.SelectMany(p => p.Frames).ToList())
                try
                {
                    if (await marco.Locator(selector).First.CountAsync() > 0) return true;
                }
                catch (PlaywrightException) { }
        return false;
    }

    /// <summary>
    /// Las declaraciones del mes, con su acuse y, si se pagó, su comprobante de pago.
    /// Guardado = lo que ya está en disco: no se vuelve a bajar.
    /// Pagado = está en "Consulta de pagos presentados", con su Número de Operación;
    /// la página del SAT solo indica si la declaración está presentada, no si está pagada.
    /// </summary>
    private static async Task<List<DeclaracionLeida>> ConsultarPeriodoAsync(
        IBrowserContext contexto, IPage pagina, PerfilPortalDeclaraciones perfil,
        ConsultaDeclaraciones consulta, int periodo, CancellationToken ct)
    {
        var tipoDoc = await ConsultarTipoAsync(pagina, perfil, 1, consulta.Ejercicio, periodo, ct);

        // The table can bring rows of other months, so both listings are filtered to the requested
        // month here.
        var filas = tipoDoc.Where(f => AyudasDeclaraciones.PeriodoCoincide(f.Periodo, periodo)).ToList();

        // Without the payment query no row is marked paid, so no payment proof is downloaded for
        // this profile.
        HashSet<string> pagadas;
        if (perfil.ConsultaPagos)
        {
            var pagos = await ConsultarTipoAsync(pagina, perfil, 2, consulta.Ejercicio, periodo, ct);
            pagadas = pagos.Where(f => AyudasDeclaraciones.PeriodoCoincide(f.Periodo, periodo))
                .Select(f => f.NumeroOperacion).ToHashSet();
        }
        else
        {
            pagadas = new HashSet<string>();
        }

        var resultado = new List<DeclaracionLeida>();
        foreach (var fila in filas)
        {
            ct.ThrowIfCancellationRequested();

            var numero = fila.NumeroOperacion;
            var pagada = pagadas.Contains(numero);
            // An operation already saved skips both the return and its receipt. The payment proof
            // is judged separately, so a saved return can still get its missing proof.
            var huecoDecl = consulta.YaGuardadas.Contains(numero);
            var huecoPago = pagada && !consulta.YaConPagoGuardado.Contains(numero);

            byte[]? declaracion = null, acuse = null, pago = null;
            if (!huecoDecl)
            {
                // A null document in the row means it was already on disk or its request failed,
                // because DescargarAsync swallows Playwright and timeout errors.
                declaracion = await DescargarAsync(contexto, perfil, 1, numero, consulta.Ejercicio, periodo);
                ct.ThrowIfCancellationRequested();
                acuse = await DescargarAsync(contexto, perfil, 3, numero, consulta.Ejercicio, periodo);
            }
            if (huecoPago)
            {
                ct.ThrowIfCancellationRequested();
                pago = await DescargarAsync(contexto, perfil, 2, numero, consulta.Ejercicio, periodo);
            }

            resultado.Add(new DeclaracionLeida(periodo, fila, pagada, declaracion, acuse, pago));
            declaracion = acuse = pago = null;
        }
        return resultado;
    }

    /// <summary>
    /// Un tipo de documento: entra a su URL, deja el mes y el ejercicio, pulsa
    /// Buscar y lee la tabla. Devuelve las filas crudas –del mes y de otros
    /// sueltos– para que el filtrado de cada lector caiga en un mismo lugar.
    /// </summary>
    private static async Task<IReadOnlyList<FilaConsultaDeclaracion>> ConsultarTipoAsync(
        IPage pagina, PerfilPortalDeclaraciones perfil, int tipo, int ejercicio, int periodo, CancellationToken ct)
    {
        await pagina.GotoAsync(perfil.UrlConsulta(tipo), new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        // a /d le sigue una recarga completa: los campos, aun visibles, no aceptan el SelectOption.
        try { await pagina.WaitForLoadStateAsync(LoadState.Load, new() { Timeout = PausaRecargaEntradaMs }); }
        catch (TimeoutException) { }
        await Task.Delay(1500, ct);

        var selEjercicio = await BuscarCampoAsync(pagina, "#Ejercicio", ct)
            ?? throw new ClientePortalSat.PasoFallo($"El formulario (tipoDocumento={tipo}) no trae el campo Ejercicio.");
        // Fields are set in a fixed order, and each field's options are read only after the
        // previous field is set. Concept and periodicity are each followed by a 1.5 s pause before
        // the next lookup.
        var opcionEjercicio = AyudasDeclaraciones.ElegirEjercicio(await OpcionesAsync(selEjercicio), ejercicio)
            ?? throw new ClientePortalSat.PasoFallo($"El campo Ejercicio no tiene la opción {ejercicio}.");
        await selEjercicio.SelectOptionAsync(new SelectOptionValue { Value = opcionEjercicio });

        if (perfil.TipoConcepto != null)
        {
            var selConcepto = await BuscarCampoAsync(pagina, "#TipoConcepto", ct)
                ?? throw new ClientePortalSat.PasoFallo($"El formulario (tipoDocumento={tipo}) no trae el campo Tipo de concepto.");
            // The concept is matched on the option's trimmed internal value, exactly and
            // case-sensitively, not on its visible text.
            var opcionConcepto = (await OpcionesAsync(selConcepto)).Select(o => o.Value)
                .FirstOrDefault(v => v.Trim() == perfil.TipoConcepto)
                ?? throw new ClientePortalSat.PasoFallo("El campo Tipo de concepto no tiene la opción " + perfil.TipoConcepto + ".");
            await selConcepto.SelectOptionAsync(new SelectOptionValue { Value = opcionConcepto });
            await Task.Delay(1500, ct);
        }

        var selPeriodicidad = await BuscarCampoAsync(pagina, "#Periodicidad", ct)
            ?? throw new ClientePortalSat.PasoFallo($"El formulario (tipoDocumento={tipo}) no trae el campo Periodicidad.");
        var opcionPeriodicidad = AyudasDeclaraciones.ElegirPeriodicidad(await OpcionesAsync(selPeriodicidad))
            ?? throw new ClientePortalSat.PasoFallo("El campo Periodicidad no tiene la opción mensual.");
        await selPeriodicidad.SelectOptionAsync(new SelectOptionValue { Value = opcionPeriodicidad });
        await Task.Delay(1500, ct);

        var selPeriodo = await BuscarCampoAsync(pagina, "#Periodo", ct)
            ?? throw new ClientePortalSat.PasoFallo($"El formulario (tipoDocumento={tipo}) no trae el campo Periodo.");
        var opcionPeriodo = AyudasDeclaraciones.ElegirPeriodo(await OpcionesAsync(selPeriodo), periodo)
            ?? throw new ClientePortalSat.PasoFallo($"El campo Periodo no tiene la opción del mes {periodo}.");
        await selPeriodo.SelectOptionAsync(new SelectOptionValue { Value = opcionPeriodo });

        var buscar = await BuscarBotonAsync(pagina, ct)
            ?? throw new ClientePortalSat.PasoFallo("No se encontró el botón Buscar del formulario.");
        var textoBtn = await buscar.InnerTextAsync();
        var valorBtn = await buscar.GetAttributeAsync("value");
        // Text and value attribute are joined because an input button shows its label through
        // value; a null attribute just leaves a trailing space.
        var etiquetaBtn = textoBtn + " " + valorBtn;
        if (!AyudasDeclaraciones.EsBotonBuscar(etiquetaBtn))
            throw new ClientePortalSat.PasoFallo($"El botón del formulario dice \"{etiquetaBtn.Trim()}\", no \"Buscar\"; no se pulsa.");
        await buscar.ClickAsync(new LocatorClickOptions { Timeout = EsperaEntradaMs });
        try { await pagina.WaitForLoadStateAsync(LoadState.NetworkIdle, new() { Timeout = PausaRecargaEntradaMs }); }
        catch (TimeoutException) { }
        await Task.Delay(2500, ct);

        var modal = await ModalesPortal.CerrarAsync(pagina, ct, ".bootbox:visible");
        if (modal != null)
        {
            // A "no results" dialog yields an empty list, so a month without returns still counts
            // as consulted.
            if (AyudasDeclaraciones.EsSinResultados(modal))
                return Array.Empty<FilaConsultaDeclaracion>();
            throw new ClientePortalSat.PasoFallo("El portal respondió: " + modal);
        }

        var filas = new List<FilaConsultaDeclaracion>();
        var vistos = new HashSet<string>();
        // Every frame and table is scanned; the first row seen for each Número de Operación is
        // kept and later copies are dropped.
        foreach (var marco in pagina.Frames.ToList())
        {
            string[] tablas;
            try { tablas = await marco.Locator("table").EvaluateAllAsync<string[]>("els => els.map(e => e.outerHTML)"); }
            catch (PlaywrightException) { continue; }

            foreach (var html in tablas)
                foreach (var fila in LectorTablaDeclaraciones.Leer(html))
                    if (vistos.Add(fila.NumeroOperacion)) filas.Add(fila);
        }
        return filas;
    }

    /// <summary>
    /// Un comprobante por GET con la sesión ya autenticada, a partir del Número de
    /// Operación; <b>no se da clic a los iconos</b>. null si la petición falla.
    /// </summary>
    private static async Task<byte[]?> DescargarAsync(
        IBrowserContext contexto, PerfilPortalDeclaraciones perfil,
        int tipo, string numero, int ejercicio, int periodo)
    {
        // Only Playwright and timeout errors become null; any other exception reaches the month's
        // catch and ends the query as a partial result.
        try
        {
            // The context's request API carries the browser context's cookies, so the download
            // runs under the signed-in session without touching the page.
            await using var resp = await contexto.APIRequest.GetAsync(perfil.UrlDescarga(tipo, numero, ejercicio, periodo),
                new APIRequestContextOptions { Timeout = EsperaEntradaMs });
            var pdf = await resp.BodyAsync();
            return DescargaXML.Core.PortalSat.ValidadorPdf.Normalizar(pdf);
        }
        catch (PlaywrightException) { return null; }
        catch (TimeoutException) { return null; }
    }

    /// <summary>
    /// (valor, texto) de cada opción: el valor interno –un id– es lo que consume
    /// SelectOption, no el texto visible.
    /// </summary>
    internal static async Task<List<(string Value, string Text)>> OpcionesAsync(ILocator select)
    {
        // The options are serialised to JSON inside the page so they come back in one round trip;
        // an option without text yields an empty string.
        using var doc = JsonDocument.Parse(await select.EvaluateAsync<string>(
            "e => JSON.stringify(Array.from(e.options).map(o => [o.value, (o.text || '').trim()]))"));
        return doc.RootElement.EnumerateArray()
            .Select(x => (x[0].GetString() ?? "", x[1].GetString() ?? ""))
            .ToList();
    }

    /// <summary>Busca un campo por selector en la página y sus marcos.</summary>
    internal static Task<ILocator?> BuscarCampoAsync(IPage pagina, string selector, CancellationToken ct)
        => BuscarEnMarcosAsync(pagina, ct, selector);

    /// <summary>Busca el botón Buscar común (#btnBuscar y variantes).</summary>
    internal static Task<ILocator?> BuscarBotonAsync(IPage pagina, CancellationToken ct)
        => BuscarEnMarcosAsync(pagina, ct, "#btnBuscar", "button:has-text(\"Buscar\")", "input[value*=\"Buscar\" i]");

    internal static async Task<ILocator?> BuscarEnMarcosAsync(IPage pagina, CancellationToken ct, params string[] selectores)
    {
        // At least one full pass always runs. Selectors are tried in the order given, so an
        // earlier selector found in any frame wins over a later one.
        var limite = DateTime.UtcNow.AddMilliseconds(15_000);
        do
        {
            ct.ThrowIfCancellationRequested();
            foreach (var selector in selectores)
                foreach (var marco in pagina.Frames.ToList())
                {
                    try
                    {
                        var loc = marco.Locator(selector).First;
                        if (await loc.CountAsync() > 0) return loc;
                    }
                    catch (PlaywrightException) { }
                }
            await Task.Delay(500, ct);
        } while (DateTime.UtcNow < limite);
        return null;
    }

    private static string PrimeraLinea(string mensaje)
        => mensaje.Split('\n')[0].Trim();

    /// <summary>Un tropiezo a media consulta no tira los meses ya obtenidos.</summary>
    private static ResultadoDeclaraciones ParcialPorTropiezo(
        List<DeclaracionLeida> declaraciones, List<int> consultados, string mensaje, string password)
        => new(declaraciones.ToList(), consultados.ToList(), 5,
               ClientePortalSat.SanearYRecortar(mensaje, password));
}
