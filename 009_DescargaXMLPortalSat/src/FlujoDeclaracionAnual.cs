/*
 * Reads the annual ISR declarations from the SAT portal in a browser session and downloads their
 * PDFs. EjecutarAsync opens the entry page, runs the caller's sign-in and waits until a page is
 * back on the declarations host. Then, for each requested year, LeerEjercicioAsync searches three
 * document types with ConsultarTipoAsync, pairs the results with Agrupar and fetches the needed
 * PDFs with DescargarAsync. A failure ends the run with a result that carries step 1, 4 or 5, the
 * sanitized message and any diagnostic, and keeps the years already read.
 */
namespace DescargaXML.PortalSat;

using System.Text;
using Microsoft.Playwright;
using DescargaXML.Core;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

/// <summary>
/// Declaración anual de ISR: por cada ejercicio consulta en el portal las
/// declaraciones, los acuses y los pagos, los junta por número de operación y
/// baja los PDF que todavía no estén guardados.
/// </summary>
internal static class FlujoDeclaracionAnual
{
    /// <summary>Tiempo máximo para que el portal muestre resultados o un mensaje tras pulsar "Buscar".</summary>
    private const int EsperaRespuestaBusquedaMs = 25000;

    /// <summary>
    /// Tipos de documento que se consultan: 1 la declaración, 3 el acuse, 2 el pago.
    /// </summary>
    private static readonly int[] Tipos = { 1, 3, 2 };

    /// <summary>
    /// Deja una declaración por número de operación y le agrega el acuse y el pago
    /// con el mismo número. Marca qué hace falta bajar según lo que ya está guardado.
    /// </summary>
    internal static IReadOnlyList<OperacionAnual> Agrupar(
        IReadOnlyList<TarjetaAnual> declaraciones,
        IReadOnlyList<TarjetaAnual> acuses,
        IReadOnlyList<TarjetaAnual> pagos,
        IReadOnlySet<string> yaGuardadas,
        IReadOnlySet<string> yaConPago)
    {
        // Only the first card for each operation number is kept. Acuse and pago are matched by
        // number, and any acuse or pago with no matching declaration is dropped. Example:
        // declarations A, A, B, acuses A and no pagos give two operations: A with its acuse and B
        // without one, neither paid.
        var operaciones = new List<OperacionAnual>();
        foreach (var d in declaraciones.GroupBy(t => t.NumeroOperacion).Select(g => g.First()))
        {
            string numero = d.NumeroOperacion;
            var acuse = acuses.FirstOrDefault(t => t.NumeroOperacion == numero);
            var pago = pagos.FirstOrDefault(t => t.NumeroOperacion == numero);
            bool pagada = pago is not null;
            // The declaration and acuse are downloaded when the number is not in yaGuardadas. The
            // pago is downloaded only when a pago card exists and the number is not in yaConPago,
            // so an unpaid operation never asks for a pago.
            operaciones.Add(new OperacionAnual(
                d, acuse, pago, pagada,
                !yaGuardadas.Contains(numero),
                pagada && !yaConPago.Contains(numero)));
        }
        return operaciones;
    }

    /// <summary>
    /// URL de descarga del documento de la <paramref name="tarjeta"/> en la raíz del
    /// <paramref name="perfil"/>.
    /// </summary>
    internal static string UrlDescarga(PerfilPortalDeclaraciones perfil, TarjetaAnual tarjeta) =>
        PerfilesPortal.UrlGeneraArchivo(perfil.Raiz, tarjeta.TipoDocumento, tarjeta.NumeroOperacion, tarjeta.UriBlob);

    /// <summary>
    /// Reports progress with the numbers 1, 4 and 5 through fijarPaso, and the same numbers mark
    /// which step failed in the result.
    /// </summary>
    public static async Task<ResultadoDeclaraciones> EjecutarAsync(
        IBrowserContext contexto,
        IPage pagina,
        ConsultaDeclaraciones consulta,
        string password,
        Func<Task> iniciarSesion,
        Action<int> fijarPaso,
        int timeoutPasoMs,
        CancellationToken ct,
        Func<Task<string>>? capturarDiagnostico = null)
    {
        var perfil = PerfilesPortal.Para(FamiliaDeclaracion.Anual, consulta.EsPersonaMoral);
        // A null or empty Ejercicios list falls back to the single Ejercicio value.
        IReadOnlyList<int> ejercicios = consulta.Ejercicios is { Count: > 0 }
            ? consulta.Ejercicios
            : new[] { consulta.Ejercicio };

        fijarPaso(1);
        // The login.mat detector is passed only for natural persons. A non-null return is a
        // message explaining why the entry page did not lead on, and it ends the run at step 1.
        string? pendiente = await FlujoDeclaraciones.CargarEntradaAsync(
            contexto, pagina, perfil.Entrada, ct,
            consulta.EsPersonaMoral ? null : HayAccesoLoginMatAsync);
        if (pendiente is not null)
        {
            // The password goes to SanearYRecortar along with the text, as it does for every
            // failure message built here.
            string msg = ClientePortalSat.SanearYRecortar(pendiente, password);
            string diagPendiente = await DiagAsync(capturarDiagnostico);
            return ResultadoDeclaraciones.Fallo(1, AyudasContabilidad.ConDiagnostico(msg, diagPendiente), null);
        }

        await iniciarSesion();
        fijarPaso(4);

        // Polls every 500 ms until timeoutPasoMs runs out. A natural person only counts as
        // returned once no open page is still on login.mat, even if another page already shows the
        // return host.
        var limite = DateTime.UtcNow.AddMilliseconds(timeoutPasoMs);
        bool regreso = false;
        while (DateTime.UtcNow < limite && !regreso)
        {
            ct.ThrowIfCancellationRequested();
            var urls = contexto.Pages.Select(p => p.Url).ToList();
            regreso = AyudasDeclaraciones.RegresoAlPortal(urls, perfil.HostRegreso)
                // La persona física no ha regresado mientras siga abierta la
                // página de la e.firma.
                && (consulta.EsPersonaMoral || !urls.Any(EsLoginMat));
            if (!regreso)
            {
                await Task.Delay(500, ct);
            }
        }
        if (!regreso)
        {
            string textosPantalla = await ClientePortalSat.TextosDeErrorAsync(contexto);
            // Integer division shows whole seconds, so a 90000 ms timeout prints 90 s.
            string aviso = $"No se regresó al portal de la declaración anual en {timeoutPasoMs / 1000} s (¿e.firma rechazada?).";
            if (textosPantalla.Length > 0)
            {
                aviso += " Mensaje del SAT: " + textosPantalla;
            }
            string msg = ClientePortalSat.SanearYRecortar(aviso, password);
            string diagNoRegreso = await DiagAsync(capturarDiagnostico);
            return ResultadoDeclaraciones.Fallo(4, AyudasContabilidad.ConDiagnostico(msg, diagNoRegreso), null);
        }

        // From here on the flow works on the first page whose URL is on the declarations host, not
        // on the page passed in.
        pagina = contexto.Pages.First(p => AyudasDeclaraciones.EsHostDeclaraciones(p.Url, perfil.HostRegreso));
        try
        {
            // A load timeout is ignored and the flow continues with the page as it is.
            await pagina.WaitForLoadStateAsync(LoadState.Load, new PageWaitForLoadStateOptions { Timeout = 20000 });
        }
        catch (TimeoutException) { }

        fijarPaso(5);
        var declaraciones = new List<DeclaracionLeida>();
        foreach (int ejercicio in ejercicios)
        {
            // Cancellation is checked before each year. Resultado keeps the declarations read for
            // earlier years and reports step 5.
            if (ct.IsCancellationRequested)
            {
                string avisoCancelado = $"Ejercicio {ejercicio}: Tiempo agotado.";
                string diagCancelado = await DiagAsync(capturarDiagnostico);
                return Resultado(avisoCancelado, diagCancelado);
            }

            try
            {
                declaraciones.AddRange(
                    await LeerEjercicioAsync(contexto, pagina, perfil, consulta, ejercicio, ct));
            }
            catch (OperationCanceledException)
            {
                string avisoCancelado = $"Ejercicio {ejercicio}: Tiempo agotado.";
                string diagCancelado = await DiagAsync(capturarDiagnostico);
                return Resultado(avisoCancelado, diagCancelado);
            }
            catch (Exception ex)
            {
                string textosPantalla = await ClientePortalSat.TextosDeErrorAsync(contexto);
                string linea = PrimeraLinea(ex.Message);
                if (textosPantalla.Length > 0)
                {
                    linea += " Mensaje del SAT: " + textosPantalla;
                }
                string aviso = $"Ejercicio {ejercicio}: {linea}";
                string diagEjercicio = await DiagAsync(capturarDiagnostico);
                return Resultado(aviso, diagEjercicio);
            }
        }

        // On success the step list is a single 0 and the failure fields stay null.
        return new ResultadoDeclaraciones(declaraciones, new[] { 0 }, null, null, null);

        // This local function captures the declarations list and the password. It copies the list,
        // so the result keeps only the years read so far.
        ResultadoDeclaraciones Resultado(string mensaje, string diag) =>
            new ResultadoDeclaraciones(
                declaraciones.ToList(),
                Array.Empty<int>(),
                5,
                AyudasContabilidad.ConDiagnostico(ClientePortalSat.SanearYRecortar(mensaje, password), diag),
                null);
    }

    /// <summary>
    /// Consulta los tres tipos de documento del ejercicio, los junta por número de
    /// operación y baja los PDF que hagan falta.
    /// </summary>
    private static async Task<List<DeclaracionLeida>> LeerEjercicioAsync(
        IBrowserContext contexto,
        IPage pagina,
        PerfilPortalDeclaraciones perfil,
        ConsultaDeclaraciones consulta,
        int ejercicio,
        CancellationToken ct)
    {
        // Queries types 1, 3 and 2 in that order, and each query is its own navigation and search.
        // Agrupar then receives them as declarations, acuses and pagos.
        var porTipo = new Dictionary<int, IReadOnlyList<TarjetaAnual>>();
        foreach (int tipo in Tipos)
        {
            ct.ThrowIfCancellationRequested();
            porTipo[tipo] = await ConsultarTipoAsync(pagina, perfil, tipo, ejercicio, ct);
        }

        var resultado = new List<DeclaracionLeida>();
        foreach (var op in Agrupar(porTipo[1], porTipo[3], porTipo[2], consulta.YaGuardadas, consulta.YaConPagoGuardado))
        {
            ct.ThrowIfCancellationRequested();

            // Every PDF and message stays null when nothing needs downloading, for example when
            // the operation is already saved.
            byte[]? pdfDecl = null, pdfAcuse = null, pdfPago = null;
            string? msgDecl = null, msgAcuse = null, msgPago = null;

            if (op.BajarDeclYAcuse)
            {
                (pdfDecl, msgDecl) = await DescargarAsync(contexto, perfil, op.Declaracion);
                ct.ThrowIfCancellationRequested();
                if (op.Acuse is not null)
                {
                    (pdfAcuse, msgAcuse) = await DescargarAsync(contexto, perfil, op.Acuse);
                }
                else
                {
                    // A missing acuse is recorded as a message so the declaration is still
                    // returned.
                    msgAcuse = "El portal no mostró el acuse de esta operación";
                }
            }

            if (op.BajarPago && op.Pago is not null)
            {
                ct.ThrowIfCancellationRequested();
                (pdfPago, msgPago) = await DescargarAsync(contexto, perfil, op.Pago with { TipoDocumento = 2 });
            }

            resultado.Add(new DeclaracionLeida(
                0,
                LectorTarjetasAnual.ComoFila(op.Declaracion),
                op.Pagada,
                pdfDecl, pdfAcuse, pdfPago,
                msgDecl, msgAcuse, msgPago,
                ejercicio));
        }
        return resultado;
    }

    /// <summary>
    /// Llena la búsqueda de la anual: ejercicio, sin tipo de declaración ni periodo, y
    /// "Buscar".
    /// </summary>
    private static async Task<IReadOnlyList<TarjetaAnual>> ConsultarTipoAsync(
        IPage pagina,
        PerfilPortalDeclaraciones perfil,
        int tipo,
        int ejercicio,
        CancellationToken ct)
    {
        // Each type has its own search URL. Navigation only waits for DOMContentLoaded, and a full
        // load is waited for separately with its timeout ignored.
        await pagina.GotoAsync(perfil.UrlConsulta(tipo), new PageGotoOptions
        {
            WaitUntil = WaitUntilState.DOMContentLoaded
        });
        try
        {
            await pagina.WaitForLoadStateAsync(LoadState.Load, new PageWaitForLoadStateOptions { Timeout = 20000 });
        }
        catch (TimeoutException) { }
        // The fixed pauses here and below give the form time to settle. They use ct, so cancelling
        // interrupts them.
        await Task.Delay(1500, ct);

        ILocator selEjercicio = await FlujoDeclaraciones.BuscarCampoAsync(pagina, "#IdEjercicio", ct)
            ?? throw new ClientePortalSat.PasoFallo($"El formulario (tipoDocumento={tipo}) no trae el campo Ejercicio.");
        // ElegirEjercicio maps the year to an option value of the select. When no option matches,
        // the search fails for this type.
        string valorEjercicio = AyudasDeclaraciones.ElegirEjercicio(
            await FlujoDeclaraciones.OpcionesAsync(selEjercicio),
            ejercicio)
            ?? throw new ClientePortalSat.PasoFallo("El portal no ofrece el ejercicio " + ejercicio.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        await selEjercicio.SelectOptionAsync(new SelectOptionValue { Value = valorEjercicio });
        await Task.Delay(1000, ct);

        // Se dejan en vacío tipo de declaración y periodo para que no acoten la búsqueda.
        foreach (string selector in new[] { "#IdTipoDeclaracion", "#IdPeriodo" })
        {
            await DejarVacioAsync(pagina, selector, ct);
        }

        ILocator buscar = await FlujoDeclaraciones.BuscarBotonAsync(pagina, ct)
            ?? throw new ClientePortalSat.PasoFallo("No se encontró el botón Buscar del formulario.");
        // Joins the visible text and the value attribute because an input button carries its label
        // in value. A null attribute simply adds nothing.
        string textoBoton = await buscar.InnerTextAsync() + " " + await buscar.GetAttributeAsync("value");
        // The button is not clicked unless its text is recognized as Buscar.
        if (!AyudasDeclaraciones.EsBotonBuscar(textoBoton))
        {
            throw new ClientePortalSat.PasoFallo($"El botón del formulario dice \"{textoBoton.Trim()}\", no \"Buscar\"; no se pulsa.");
        }
        await buscar.ClickAsync(new LocatorClickOptions { Timeout = 30000 });
        try
        {
            await pagina.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 20000 });
        }
        catch (TimeoutException) { }
        await Task.Delay(2500, ct);

        // Each pass first looks for a visible modal. A "no results" message returns an empty list,
        // any other message fails, cards end the wait, and otherwise it retries every second for
        // up to 25 s.
        var limite = DateTime.UtcNow.AddMilliseconds(EsperaRespuestaBusquedaMs);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            string? mensaje = await ModalesPortal.CerrarAsync(pagina, ct, ".bootbox:visible, #modalDialog:visible");
            if (mensaje is not null)
            {
                if (AyudasDeclaraciones.EsSinResultados(mensaje))
                {
                    // An empty list means this type has no documents for the year, and Agrupar
                    // then matches nothing against it.
                    return Array.Empty<TarjetaAnual>();
                }
                throw new ClientePortalSat.PasoFallo("El portal respondió: " + mensaje);
            }
            var tarjetas = await LeerTarjetasAsync(pagina);
            if (tarjetas.Count > 0)
            {
                return tarjetas;
            }
            if (DateTime.UtcNow >= limite)
            {
                throw new ClientePortalSat.PasoFallo(
                    $"El portal no mostró resultados ni mensaje en {EsperaRespuestaBusquedaMs / 1000} s (tipoDocumento={tipo}).");
            }
            await Task.Delay(1000, ct);
        }
    }

    /// <summary>
    /// Searches the selector in every frame. It does nothing when the field is absent or has no
    /// empty option, and Playwright and timeout errors are ignored so an optional filter never
    /// stops the search.
    /// </summary>
    private static async Task DejarVacioAsync(IPage pagina, string selector, CancellationToken ct)
    {
        var select = await FlujoDeclaraciones.BuscarEnMarcosAsync(pagina, ct, new[] { selector });
        if (select is null)
        {
            return;
        }
        try
        {
            bool tieneVacio = (await FlujoDeclaraciones.OpcionesAsync(select)).Any(o => o.Value.Trim().Length == 0);
            if (tieneVacio)
            {
                await select.SelectOptionAsync(new SelectOptionValue { Value = string.Empty }, new LocatorSelectOptionOptions { Timeout = 5000 });
            }
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
    }

    /// <summary>
    /// Junta las tarjetas de resultados de todos los marcos de la página, sin
    /// repetir número de operación y tipo de documento.
    /// </summary>
    private static async Task<IReadOnlyList<TarjetaAnual>> LeerTarjetasAsync(IPage pagina)
    {
        var tarjetas = new List<TarjetaAnual>();
        var vistos = new HashSet<string>();
        // The frame list is copied before iterating. Each frame contributes the HTML of
        // #divResultado if present, else its whole content, and a frame that throws is skipped.
        foreach (IFrame marco in pagina.Frames.ToList())
        {
            string fragmento;
            try
            {
                ILocator areaResultados = marco.Locator("#divResultado").First;
                fragmento = await areaResultados.CountAsync() > 0
                    ? await areaResultados.InnerHTMLAsync()
                    : await marco.ContentAsync();
            }
            catch (PlaywrightException) { continue; }

            foreach (var t in LectorTarjetasAnual.Leer(fragmento))
            {
                // Number plus document type is the key, so a card found in more than one frame or
                // fragment is kept once.
                if (vistos.Add($"{t.NumeroOperacion}|{t.TipoDocumento}"))
                {
                    tarjetas.Add(t);
                }
            }
        }
        return tarjetas;
    }

    /// <summary>
    /// Pide el PDF del documento de la tarjeta. <see cref="ValidadorPdf.Normalizar"/>
    /// deja solo el PDF; si la respuesta no lo trae, se devuelve el mensaje del SAT.
    /// </summary>
    private static async Task<(byte[]? Pdf, string? Mensaje)> DescargarAsync(
        IBrowserContext contexto,
        PerfilPortalDeclaraciones perfil,
        TarjetaAnual tarjeta)
    {
        try
        {
            // Uses the browser context's request client with a 30 s timeout rather than navigating
            // a page.
            var respuesta = await contexto.APIRequest.GetAsync(UrlDescarga(perfil, tarjeta), new APIRequestContextOptions
            {
                Timeout = 30_000
            });
            await using (respuesta)
            {
                byte[] cuerpo = await respuesta.BodyAsync();
                // When Normalizar returns null the body is not a PDF, so it is decoded as UTF-8 to
                // pull out the SAT's message, with a generic text as fallback.
                byte[]? pdf = ValidadorPdf.Normalizar(cuerpo);
                if (pdf is not null)
                {
                    return (pdf, null);
                }
                string? mensaje = LectorTarjetasAnual.MensajeDeRespuesta(Encoding.UTF8.GetString(cuerpo));
                return (null, mensaje ?? "El SAT no entregó el PDF");
            }
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            return (null, "No se pudo pedir el PDF al SAT: " + PrimeraLinea(ex.Message));
        }
    }

    /// <summary>
    /// Si la URL es de la página de inicio de sesión con e.firma (host login.mat).
    /// </summary>
    private static bool EsLoginMat(string? url)
    {
        // Null, relative or unparsable URLs give false, and the host prefix is compared without
        // regard to case.
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
               && u.Host.StartsWith("login.mat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Signals that the e.firma login is showing: a page is on login.mat, or some frame has
    /// #fileCertificate or a file input. Frames that throw while checked are skipped.
    /// </summary>
    private static async Task<bool> HayAccesoLoginMatAsync(IBrowserContext contexto)
    {
        if (contexto.Pages.Any(p => EsLoginMat(p.Url)))
        {
            return true;
        }
        foreach (IFrame marco in contexto.Pages.SelectMany(p => p.Frames).ToList())
        {
            try
            {
                if (await marco.Locator("#fileCertificate, input[type=file]").First.CountAsync() > 0)
                {
                    return true;
                }
            }
            catch (PlaywrightException) { }
        }
        return false;
    }

    /// <summary>
    /// Returns an empty string when there is no callback or it throws, so collecting the diagnostic
    /// never replaces the original failure.
    /// </summary>
    private static async Task<string> DiagAsync(Func<Task<string>>? diagnostico)
    {
        if (diagnostico is null)
        {
            return "";
        }
        try
        {
            return await diagnostico();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps only the first line, so "Timeout 30000ms exceeded.\nCall log: ..." becomes "Timeout
    /// 30000ms exceeded.".
    /// </summary>
    private static string PrimeraLinea(string mensaje) =>
        mensaje.Split('\n')[0].Trim();

    /// <summary>
    /// Una declaración, su acuse y su pago, ya juntados por número de operación.
    /// </summary>
    internal sealed record OperacionAnual(
        TarjetaAnual Declaracion,
        TarjetaAnual? Acuse,
        TarjetaAnual? Pago,
        bool Pagada,
        bool BajarDeclYAcuse,
        bool BajarPago);
}
