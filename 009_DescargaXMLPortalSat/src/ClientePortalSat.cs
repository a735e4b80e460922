using System.Text.RegularExpressions;
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.Options;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cliente de los portales del SAT y del Buzón IMSS. Cada trámite abre su propio Chromium (oculto salvo
/// <see cref="OpcionesPortalSat.Visible"/>; el navegador sale de <c>PLAYWRIGHT_BROWSERS_PATH</c>), corre el
/// flujo con el inicio de sesión por e.firma, guarda el diagnóstico si falla y cierra la sesión.
/// </summary>
public sealed class ClientePortalSat : IClientePortalSat, IClienteBuzonImss, IClienteBuzonTributario
{
    /// <summary>Un paso del portal que no se pudo dar; el flujo lo reporta con su número de paso.</summary>
    internal sealed class PasoFallo(string mensaje) : Exception(mensaje);

    /// <summary>Largo máximo de un mensaje saneado.</summary>
    private const int MaxMensaje = 500;

    /// <summary>Largo máximo de los textos de error leídos de la pantalla.</summary>
    private const int MaxTextosError = 300;

    /// <summary>El tope del intento del buzón (ServicioBuzonTributario), del que se descuenta el margen de los PDF.</summary>
    private static readonly TimeSpan TopeBuzon = TimeSpan.FromMinutes(8);

    private const string SelectorErrores =
        ".alert-danger:visible, .alert-error:visible, .error:visible, #msgError:visible, [role=alert]:visible, "
        + ".toast-error:visible, .bootbox:visible .bootbox-body";

    private readonly OpcionesPortalSat _opciones;

    public ClientePortalSat(IOptions<OpcionesPortalSat> opciones) => _opciones = opciones.Value;

    /// <summary>El texto con la contraseña tapada.</summary>
    internal static string Sanear(string texto, string? password)
        => string.IsNullOrEmpty(password) ? texto : texto.Replace(password, "***", StringComparison.Ordinal);

    /// <summary>Saneado, sin espacios en los extremos y con <see cref="MaxMensaje"/> caracteres a lo más.</summary>
    internal static string SanearYRecortar(string texto, string? password)
    {
        var limpio = Sanear(texto, password).Trim();
        return limpio.Length <= MaxMensaje ? limpio : limpio[..MaxMensaje] + "…";
    }

    /// <summary>
    /// Los textos de error visibles en las páginas del contexto (alertas, avisos del inicio de sesión),
    /// sin repetir y unidos con " | ". Vacío si no hay ninguno; nunca lanza.
    /// </summary>
    internal static async Task<string> TextosDeErrorAsync(IBrowserContext contexto)
    {
        var textos = new List<string>();
        try
        {
            foreach (var marco in contexto.Pages.Where(p => !p.IsClosed).SelectMany(p => p.Frames).ToList())
            {
                try
                {
                    foreach (var t in await marco.Locator(SelectorErrores).AllInnerTextsAsync().WaitAsync(TimeSpan.FromSeconds(5)))
                    {
                        var limpio = Regex.Replace(t, @"\s+", " ").Trim();
                        if (limpio.Length > 0 && !textos.Contains(limpio)) textos.Add(limpio);
                    }
                }
                catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
            }
        }
        catch (PlaywrightException) { }
        var unido = string.Join(" | ", textos);
        return unido.Length <= MaxTextosError ? unido : unido[..MaxTextosError];
    }

    public Task<ResultadoConstancia> DescargarConstanciaAsync(CredencialesEfirma credenciales, string rfc, CancellationToken ct)
        => CorrerAsync("constancia", credenciales, ct,
            s => FlujoConstancia.EjecutarAsync(s.Contexto, s.Pagina, credenciales.Password,
                () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct),
            s => CierreSesionPortal.IntentarAsync(s.Contexto, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoConstancia.Fallo(paso, mensaje));

    public Task<ResultadoOpinion> DescargarOpinionAsync(CredencialesEfirma credenciales, string rfc, CancellationToken ct)
        => CorrerAsync("opinion", credenciales, ct,
            s => FlujoOpinion.EjecutarAsync(s.Contexto, s.Pagina, credenciales.Password,
                () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct),
            s => CierreSesionPortal.IntentarAsync(s.Contexto, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoOpinion.Fallo(paso, mensaje));

    public Task<ResultadoDeclaraciones> ConsultarDeclaracionesAsync(CredencialesEfirma credenciales, string rfc,
        ConsultaDeclaraciones consulta, CancellationToken ct)
        => CorrerAsync("declaraciones", credenciales, ct,
            s => consulta.Familia == FamiliaDeclaracion.Anual
                ? FlujoDeclaracionAnual.EjecutarAsync(s.Contexto, s.Pagina, consulta, credenciales.Password,
                    () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct, () => s.DiagnosticoAsync(null))
                : FlujoDeclaraciones.EjecutarAsync(s.Contexto, s.Pagina, consulta, credenciales.Password,
                    () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct),
            s => CierreSesionDeclaraciones.IntentarAsync(s.Contexto,
                PerfilesPortal.Para(consulta.Familia, consulta.EsPersonaMoral), credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoDeclaraciones.Fallo(paso, mensaje));

    public Task<ResultadoContabilidad> ConsultarContabilidadAsync(CredencialesEfirma credenciales, string rfc,
        ConsultaContabilidad consulta, CancellationToken ct)
        => CorrerAsync("contabilidad", credenciales, ct,
            s => FlujoContabilidadElectronica.EjecutarAsync(s.Contexto, s.Pagina, consulta, credenciales.Password,
                () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct, () => s.DiagnosticoAsync(null)),
            s => CierreSesionContabilidad.IntentarAsync(s.Contexto, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoContabilidad.Fallo(paso, mensaje));

    public Task<ResultadoVisor> ConsultarVisorAsync(CredencialesEfirma credenciales, string rfc,
        ConsultaVisor consulta, CancellationToken ct)
    {
        var captura = new CapturaVisor();
        return CorrerAsync("visor", credenciales, ct,
            s => FlujoVisorSat.EjecutarAsync(s.Contexto, s.Pagina, consulta, credenciales.Password, captura,
                () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct,
                async parte =>
                {
                    var diag = await s.DiagnosticoAsync(parte);
                    var rastro = captura.Rastro();
                    return rastro.Length == 0 ? diag : $"{diag} (se llegó hasta: {AyudasVisorSat.ColaDelRastro(rastro)})";
                }),
            s => CierreSesionVisor.IntentarAsync(s.Contexto, captura, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoVisor.Fallo(paso, mensaje),
            contexto =>
            {
                contexto.Response += captura.AlResponder;
                void Anotar(IPage p) => p.FrameNavigated += (_, f) => { if (f.ParentFrame is null) captura.AnotarNavegacion(f.Url); };
                contexto.Page += (_, p) => Anotar(p);
            });
    }

    public Task<ResultadoOpinionImss> DescargarOpinionImssAsync(CredencialesEfirma credenciales, string rfc, CancellationToken ct)
        => CorrerAsync("opinionimss", credenciales, ct,
            s => FlujoOpinionImss.EjecutarAsync(s.Contexto, s.Pagina, credenciales.Password,
                marco => IniciarSesionImssAsync(s, marco, credenciales), s.FijarPaso, s.EsperaMs, ct),
            s => CerrarSesionImssAsync(s.Contexto, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoOpinionImss.Fallo(paso, mensaje));

    public Task<ResultadoBuzon> RevisarAsync(CredencialesEfirma credenciales, string rfc, ConsultaBuzon consulta, CancellationToken ct)
    {
        var captura = new CapturaPdfBuzon();
        var limitePdfs = FlujoBuzonTributario.LimitePdfs(DateTime.UtcNow, TopeBuzon);
        return CorrerAsync("buzon", credenciales, ct,
            s => FlujoBuzonTributario.EjecutarAsync(s.Contexto, s.Pagina, consulta, credenciales.Password, captura,
                () => IniciarSesionSatAsync(s, credenciales, ct), s.FijarPaso, s.EsperaMs, ct,
                parte => s.DiagnosticoAsync(parte), limitePdfs),
            s => CierreSesionBuzon.IntentarAsync(s.Contexto, credenciales.Password),
            r => r.PasoFallido,
            (r, diag) => r with { Mensaje = AyudasContabilidad.ConDiagnostico(r.Mensaje ?? "", diag) },
            (r, cierre) => r with { CierreSesion = cierre },
            (paso, mensaje) => ResultadoBuzon.Fallo(paso, mensaje),
            contexto =>
            {
                contexto.Request += (_, r) => captura.AlPedir(contexto, r);
                contexto.Response += (_, r) => captura.AlResponder(contexto, r);
            });
    }

    /// <summary>
    /// Abre el navegador y el contexto, corre el flujo y, antes de cerrar la sesión, guarda el
    /// diagnóstico de un fallo que aún no lo tenga. Una excepción del flujo se reporta como fallo del
    /// paso en curso; la cancelación sigue su curso tras cerrar la sesión.
    /// </summary>
    private async Task<T> CorrerAsync<T>(
        string documento,
        CredencialesEfirma credenciales,
        CancellationToken ct,
        Func<Sesion, Task<T>> flujo,
        Func<Sesion, Task<string>> cerrarSesion,
        Func<T, int?> pasoFallido,
        Func<T, string, T> conDiagnostico,
        Func<T, string, T> conCierre,
        Func<int, string, T> fallo,
        Action<IBrowserContext>? preparar = null)
    {
        using var playwright = await Playwright.CreateAsync();
        await using var navegador = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            Headless = !_opciones.Visible,
        });
        var contexto = await navegador.NewContextAsync(new BrowserNewContextOptions { AcceptDownloads = true });
        preparar?.Invoke(contexto);
        var sesion = new Sesion(contexto, await contexto.NewPageAsync(), documento, credenciales.Password,
            _opciones.EsperaPasoSegundos * 1000, _opciones.CarpetaDiagnostico);
        try
        {
            T resultado;
            try
            {
                resultado = await flujo(sesion);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var diag = DiagnosticoPortal.DebeCapturar(sesion.Paso, true) ? await sesion.DiagnosticoAsync(null) : "";
                resultado = fallo(sesion.Paso, AyudasContabilidad.ConDiagnostico(
                    SanearYRecortar(ex.Message.Split('\n')[0], credenciales.Password), diag));
            }
            if (!sesion.Capturado && DiagnosticoPortal.DebeCapturar(pasoFallido(resultado), true))
                resultado = conDiagnostico(resultado, await sesion.DiagnosticoAsync(null));
            return sesion.Inicio ? conCierre(resultado, await cerrarSesion(sesion)) : resultado;
        }
        catch (OperationCanceledException) when (sesion.Inicio)
        {
            // Tiempo agotado: la sesión se cierra igual antes de dejar el navegador.
            await cerrarSesion(sesion);
            throw;
        }
        finally
        {
            try { await contexto.CloseAsync(); } catch (PlaywrightException) { }
        }
    }

    /// <summary>
    /// El inicio de sesión con e.firma del SAT: pulsa el botón de la e.firma si el formulario no está a
    /// la vista (paso 2), carga el certificado, la llave y la contraseña y envía (paso 3).
    /// </summary>
    private static async Task IniciarSesionSatAsync(Sesion s, CredencialesEfirma credenciales, CancellationToken ct)
    {
        s.Inicio = true;
        s.FijarPaso(2);
        var marco = await MarcoConAsync(s.Contexto, ["#fileCertificate"], 5_000, ct);
        if (marco is null)
        {
            var boton = await PrimeroEnContextoAsync(s.Contexto, AyudasPortal.SelectoresBotonEfirma, s.EsperaMs, ct)
                ?? throw new PasoFallo("No se encontró el botón de la e.firma.");
            await boton.ClickAsync(new LocatorClickOptions { Timeout = 15_000 });
            marco = await MarcoConAsync(s.Contexto, ["#fileCertificate", "input[type=file]"], s.EsperaMs, ct)
                ?? throw new PasoFallo($"No apareció el formulario de la e.firma en {s.EsperaMs / 1000} s.");
        }

        s.FijarPaso(3);
        var archivos = marco.Locator("input[type=file]");
        var certificado = await PrimeroAsync(marco, "#fileCertificate") ?? archivos.First;
        var llave = await PrimeroAsync(marco, "#filePrivateKey") ?? archivos.Nth(1);
        var clave = await PrimeroAsync(marco, "#privateKeyPassword") ?? marco.Locator("input[type=password]").First;
        var enviar = await PrimeroAsync(marco, "#submit") ?? marco.Locator("button[type=submit], input[type=submit]").First;
        await certificado.SetInputFilesAsync(Archivo("certificado.cer", credenciales.Cer));
        await llave.SetInputFilesAsync(Archivo("llave.key", credenciales.Key));
        await clave.FillAsync(credenciales.Password);
        // El portal valida el certificado y la llave antes de habilitar el envío.
        await enviar.ClickAsync(new LocatorClickOptions { Timeout = s.EsperaMs });
    }

    /// <summary>
    /// El inicio de sesión en el Widget de e.firma del IMSS: certificado en <c>#inputCertificado</c>, la
    /// llave en el otro campo de archivo, la contraseña y el envío del formulario.
    /// </summary>
    private static async Task IniciarSesionImssAsync(Sesion s, IFrame marco, CredencialesEfirma credenciales)
    {
        s.Inicio = true;
        s.FijarPaso(2);
        await marco.Locator("#inputCertificado").SetInputFilesAsync(Archivo("certificado.cer", credenciales.Cer));
        await marco.Locator("input[type=file]:not(#inputCertificado)").First
            .SetInputFilesAsync(Archivo("llave.key", credenciales.Key));
        s.FijarPaso(3);
        var clave = marco.Locator("input[type=password]").First;
        await clave.FillAsync(credenciales.Password);
        var enviar = await PrimeroAsync(marco, "button[type=submit], input[type=submit]");
        if (enviar is null) await clave.PressAsync("Enter");
        else await enviar.ClickAsync(new LocatorClickOptions { Timeout = s.EsperaMs });
    }

    /// <summary>Cierre de la sesión del Buzón IMSS por su URL de salida. Nunca lanza.</summary>
    private static async Task<string> CerrarSesionImssAsync(IBrowserContext contexto, string password)
    {
        try
        {
            var pagina = contexto.Pages.LastOrDefault(p => !p.IsClosed) ?? await contexto.NewPageAsync();
            await pagina.GotoAsync(FlujoOpinionImss.UrlLogout,
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 15_000 });
            return "OK";
        }
        catch (Exception ex) { return "error: " + SanearYRecortar(ex.Message.Split('\n')[0], password); }
    }

    private static FilePayload Archivo(string nombre, byte[] contenido)
        => new() { Name = nombre, MimeType = "application/octet-stream", Buffer = contenido };

    private static async Task<ILocator?> PrimeroAsync(IFrame marco, string selector)
    {
        var loc = marco.Locator(selector).First;
        return await loc.CountAsync() > 0 ? loc : null;
    }

    /// <summary>El primer marco de cualquier página que tenga alguno de los selectores, con tope.</summary>
    private static async Task<IFrame?> MarcoConAsync(IBrowserContext contexto, string[] selectores, int esperaMs, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        do
        {
            ct.ThrowIfCancellationRequested();
            foreach (var selector in selectores)
                foreach (var marco in contexto.Pages.Where(p => !p.IsClosed).SelectMany(p => p.Frames).ToList())
                {
                    try { if (await marco.Locator(selector).CountAsync() > 0) return marco; }
                    catch (PlaywrightException) { }
                }
            await Task.Delay(500, ct);
        }
        while (DateTime.UtcNow < limite);
        return null;
    }

    /// <summary>El primer elemento visible con alguno de los selectores, en cualquier marco, con tope.</summary>
    private static async Task<ILocator?> PrimeroEnContextoAsync(IBrowserContext contexto, string[] selectores, int esperaMs, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        do
        {
            ct.ThrowIfCancellationRequested();
            foreach (var selector in selectores)
                foreach (var marco in contexto.Pages.Where(p => !p.IsClosed).SelectMany(p => p.Frames).ToList())
                {
                    try
                    {
                        var loc = marco.Locator(selector).First;
                        if (await loc.CountAsync() > 0 && await loc.IsVisibleAsync()) return loc;
                    }
                    catch (PlaywrightException) { }
                }
            await Task.Delay(500, ct);
        }
        while (DateTime.UtcNow < limite);
        return null;
    }

    /// <summary>Lo de un trámite en curso: el contexto, su página, el paso y si ya hubo inicio de sesión y diagnóstico.</summary>
    private sealed class Sesion(IBrowserContext contexto, IPage pagina, string documento, string password, int esperaMs, string carpeta)
    {
        public IBrowserContext Contexto { get; } = contexto;
        public IPage Pagina { get; } = pagina;
        public int EsperaMs { get; } = esperaMs;
        public int Paso { get; private set; }
        public bool Inicio { get; set; }
        public bool Capturado { get; private set; }

        public void FijarPaso(int paso) => Paso = paso;

        /// <summary>Guarda la captura de las páginas abiertas y devuelve el mensaje de diagnóstico.</summary>
        public Task<string> DiagnosticoAsync(string? parte)
        {
            Capturado = true;
            var prefijo = DiagnosticoPortal.Prefijo(documento, DateTime.UtcNow) + (parte is null ? "" : "_" + parte);
            return DiagnosticoPortal.CapturarAsync(Contexto, prefijo, password, carpeta);
        }
    }
}
