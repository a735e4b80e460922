/*
 * The wizard's first screen. It detects an existing installation by looking for instalacion.json
 * in the default folder, or in one the operator types or picks, and offers a choice of action for
 * it. Advancing requires running as administrator. AlSeguirAsync writes the action and folder into
 * the shared EstadoAsistente and, for each action, runs the matching preparation service. It
 * stores that result, its secrets and environment checks, so later screens find them ready. Any
 * exception becomes the Error text and keeps the wizard on this screen.
 */
using System.IO;
using DescargaXML.Core.Instalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

public sealed class BienvenidaViewModel : PantallaBase
{
    private readonly EstadoAsistente _e;
    private readonly ISistema _s;
    private readonly IServiciosVentana _ui;
    private readonly ServiciosEjecucion _x;
    private string? _carpetaEncontrada;
    private bool _otraCarpetaVisible;
    private string? _error;
    /// <summary>
    /// Defaults to Actualizar, but it is used only when an installation was found; otherwise
    /// AlSeguirAsync forces Instalar.
    /// </summary>
    private AccionAsistente _accionElegida = AccionAsistente.Actualizar;
    private string _otraCarpeta = "";

    public BienvenidaViewModel(EstadoAsistente e, ISistema s, IServiciosVentana ui, ServiciosEjecucion x,
                               string carpetaPorDefecto, string versionTexto)
    {
        _e = e;
        _s = s;
        _ui = ui;
        _x = x;
        VersionTexto = versionTexto;
        // Read once at construction; PuedeSeguir relies on this fixed value, so elevation gained
        // later is not noticed.
        EsAdministrador = s.EsAdministrador();

        if (File.Exists(Path.Combine(carpetaPorDefecto, "instalacion.json")))
            _carpetaEncontrada = carpetaPorDefecto;

        // Every command reports its exception through Error instead of letting it escape to the
        // window.
        void Falla(Exception ex) => Error = ex.Message;

        BuscarComando = new Comando(Buscar, alFallar: Falla);

        ExaminarComando = new Comando(() =>
        {
            // The dialog starts from whatever is typed; a cancelled dialog returns null and leaves
            // the text as it was.
            var carpeta = _ui.ElegirCarpeta(OtraCarpeta);
            if (carpeta is not null) OtraCarpeta = carpeta;
        }, alFallar: Falla);

        MostrarOtraCarpetaComando = new Comando(() => OtraCarpetaVisible = true, alFallar: Falla);
    }

    public override string Titulo => "Bienvenida";

    public override string Descripcion => HayInstalacion
        ? $"Control Agent ya está instalado en {CarpetaEncontrada}. Elige qué hacer con el paquete {VersionTexto}."
        : $"Este asistente instala Control Agent {VersionTexto} en este servidor: IIS, la base en SQL Server, el usuario inicial y la llave maestra.";

    public string VersionTexto { get; }

    public bool EsAdministrador { get; }

    public string? CarpetaEncontrada
    {
        get => _carpetaEncontrada;
        private set
        {
            // HayInstalacion and Descripcion derive from the found folder, so they are announced
            // only when the folder actually changes.
            if (Set(ref _carpetaEncontrada, value))
            {
                Avisar(nameof(HayInstalacion));
                Avisar(nameof(Descripcion));
                Avisar(nameof(PuedeSeguir));
            }
        }
    }

    public bool HayInstalacion => CarpetaEncontrada is not null;

    public bool EsActualizar
    {
        get => _accionElegida == AccionAsistente.Actualizar;
        // Setters ignore false because radio buttons also send false to the one being unchecked.
        // Only the newly checked option calls Elegir.
        set { if (value) Elegir(AccionAsistente.Actualizar); }
    }

    public bool EsReparar
    {
        get => _accionElegida == AccionAsistente.Reparar;
        set { if (value) Elegir(AccionAsistente.Reparar); }
    }

    public bool EsRestablecer
    {
        get => _accionElegida == AccionAsistente.Restablecer;
        set { if (value) Elegir(AccionAsistente.Restablecer); }
    }

    public bool EsDesinstalar
    {
        get => _accionElegida == AccionAsistente.Desinstalar;
        set { if (value) Elegir(AccionAsistente.Desinstalar); }
    }

    public bool EsCorregirLlave
    {
        get => _accionElegida == AccionAsistente.CorregirLlave;
        set { if (value) Elegir(AccionAsistente.CorregirLlave); }
    }

    public bool OtraCarpetaVisible
    {
        get => _otraCarpetaVisible;
        set => Set(ref _otraCarpetaVisible, value);
    }

    public string OtraCarpeta
    {
        get => _otraCarpeta;
        set => Set(ref _otraCarpeta, value);
    }

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public Comando BuscarComando { get; }
    public Comando ExaminarComando { get; }
    public Comando MostrarOtraCarpetaComando { get; }

    public override bool PuedeSeguir => EsAdministrador;

    public override async Task<bool> AlSeguirAsync()
    {
        try
        {
            // With no instalacion.json found, the action is Instalar whatever option was marked.
            _e.Accion = HayInstalacion ? _accionElegida : AccionAsistente.Instalar;
            _e.CarpetaInstalada = CarpetaEncontrada;

            switch (_e.Accion)
            {
                case AccionAsistente.Actualizar:
                    // Acá se revisa la cadena de la que YA vive la instalación, no la que escriba el operador.
                    _e.Actualizacion = _x.Actualizacion.Preparar(CarpetaEncontrada!);
                    // The existing connection string is registered as a secret on the shared state
                    // before the key check that uses it runs.
                    _e.RegistrarSecretoDeCadena(_e.Actualizacion.Conexiones.AppDb);
                    _e.AvisoLlave = await _x.Actualizacion.AvisoLlaveOriginalAsync(_e.Actualizacion.Conexiones.AppDb);
                    break;
                case AccionAsistente.Reparar:
                    _e.Reparacion = await _x.Instalacion.PrepararReparacionAsync(CarpetaEncontrada!);
                    try
                    {
                        // If building the connections throws InvalidOperationException, repair
                        // still goes ahead with the prepared plan. It just has no registered
                        // secret and no key warning.
                        var appDb = _e.Reparacion.Config.ArmarConexiones(_e.Reparacion.Protector).AppDb;
                        _e.RegistrarSecretoDeCadena(appDb);
                        _e.AvisoLlave = await _x.Instalacion.AvisoLlaveOriginalAsync(appDb);
                    }
                    catch (InvalidOperationException) { }
                    break;
                case AccionAsistente.Restablecer:
                    _e.Restablecimiento = await _x.Restablecimiento.PrepararAsync(CarpetaEncontrada!);
                    _e.UsuarioInicial = _e.Restablecimiento.Usuario;
                    _e.RegistrarSecretoDeCadena(_e.Restablecimiento.CadenaApp);
                    break;
                case AccionAsistente.Desinstalar:
                    // Uninstalling only needs the site name read from instalacion.json here; it
                    // may be null if the file has none.
                    _e.SitioADesinstalar = LeerSitio(CarpetaEncontrada!);
                    break;
                case AccionAsistente.CorregirLlave:
                    _e.CorreccionLlave = await _x.CorreccionLlave.PrepararAsync(CarpetaEncontrada!);
                    _e.SecretosBase = _e.CorreccionLlave.Secretos;
                    // Like the default (Instalar) branch, this records whether the master key
                    // exists and whether IIS is already active.
                    _e.LlaveExiste = LlaveMaestra.Existe(_s);
                    _e.IisYaActivo = _s.IisActivo();
                    break;
                default:
                    _e.LlaveExiste = LlaveMaestra.Existe(_s);
                    _e.IisYaActivo = _s.IisActivo();
                    break;
            }

            // Clears any message from an earlier failed attempt or search.
            Error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Returning false keeps the operator here. State already written to _e before the
            // exception stays as it is.
            Error = ex.Message;
            return false;
        }
    }

    public override IEnumerable<string> LineasRegistro()
    {
        yield return $"Acción elegida: {_e.Accion}";
        if (_e.CarpetaInstalada is not null) yield return $"Instalación encontrada: {_e.CarpetaInstalada}";
    }

    /// <summary>
    /// All five flags are announced because one choice flips two of them: the old option to false
    /// and the new one to true.
    /// </summary>
    private void Elegir(AccionAsistente accion)
    {
        _accionElegida = accion;
        Avisar(nameof(EsActualizar));
        Avisar(nameof(EsReparar));
        Avisar(nameof(EsRestablecer));
        Avisar(nameof(EsDesinstalar));
        Avisar(nameof(EsCorregirLlave));
    }

    private static string? LeerSitio(string carpeta)
        => ConfiguracionInstalacion.Leer(Path.Combine(carpeta, "instalacion.json")).Sitio;

    private void Buscar()
    {
        var carpeta = OtraCarpeta.Trim();
        // An empty or blank entry skips the file check and goes straight to the not-found message.
        if (carpeta.Length > 0 && File.Exists(Path.Combine(carpeta, "instalacion.json")))
        {
            CarpetaEncontrada = carpeta;
            Error = null;
            // Hides the manual-folder box once a valid installation is found there.
            OtraCarpetaVisible = false;
            return;
        }

        Error = ValidacionInstalacion.NoEncontreInstalacion(carpeta);
    }
}
