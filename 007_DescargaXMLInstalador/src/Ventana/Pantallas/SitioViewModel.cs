using System;
using System.Collections.Generic;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Dónde queda Control Agent: en qué sitio, en qué carpeta y por qué puerto.</summary>
public sealed class SitioViewModel : PantallaBase
{
    public override string Titulo => "Sitio";

    public override string Descripcion =>
        "Dónde queda Control Agent en IIS y en qué puerto se entra. El puerto se abre en el "
        + "firewall de Windows.";

    private string? _errorGeneral;

    /// <summary>
    /// No puede dispararse en voz baja: elegir carpeta lanza el diálogo de Windows, y un
    /// fallo se perdería sin que nadie lo vea.
    /// </summary>
    public string? ErrorGeneral
    {
        get => _errorGeneral;
        private set => Set(ref _errorGeneral, value);
    }

    public SitioViewModel(
        EstadoAsistente e, IIis iis, ISistema s, IServiciosVentana ui)
    {
        _e = e;
        _s = s;
        _ui = ui;
        // Every IIS read on this screen goes through the snapshot, so typing never reaches the
        // live server.
        _iis = new IisInstantanea(iis);
        // Los puertos de los sitios se leen una vez y se reparten a cada golpe de tecla:
        // consultar IIS a cada carácter calentaría y congelaría la ventana.
        _puertosDeSitios = _iis.PuertosDeSitios();
        // Reserved port ranges are also read once, for the same reason as the site ports.
        _reservados = s.RangosPuertosReservados();

        _sitio = e.Sitio;
        _carpeta = e.Carpeta;
        // A folder that differs from the default for the current name counts as typed by hand, so
        // it survives returning to this screen.
        _carpetaEditada = e.Carpeta != ValidacionInstalacion.CarpetaPorDefecto(e.Sitio);
        _buscador = NuevoBuscador(_sitio);
        _puertoTexto = (e.Puerto ?? ValidacionInstalacion.PuertoSugerido(_buscador)).ToString();

        var direcciones = s.DireccionesIpv4Activas();
        Direcciones = AccesoDirecto.Candidatas(direcciones);
        // Falls back to an empty address when there is no default, leaving the user to pick or
        // type one.
        _direccionAcceso = e.DireccionAcceso is { Length: > 0 } guardada ? guardada : AccesoDirecto.PorOmision(direcciones) ?? "";

        // Both commands send their exception message to ErrorGeneral instead of letting it escape
        // the dialog.
        void Falla(System.Exception ex) => ErrorGeneral = ex.Message;

        ExaminarComando = new Comando(() =>
        {
            // Si el usuario cancela el diálogo se queda la carpeta que ya tenía.
            var carpeta = _ui.ElegirCarpeta(Carpeta);
            if (carpeta is not null)
                Carpeta = carpeta;
        }, alFallar: Falla);

        UsarSugeridoComando = new Comando(() =>
        {
            // With no suggestion available, the port text stays as the user left it.
            if (PuertoSugerido is { } puerto)
                PuertoTexto = puerto.ToString();
        }, alFallar: Falla);
    }

    private readonly EstadoAsistente _e;
    private readonly IisInstantanea _iis;
    private readonly ISistema _s;
    private readonly IServiciosVentana _ui;
    private readonly IReadOnlyDictionary<int, string> _puertosDeSitios;
    private readonly IReadOnlyList<(int Desde, int Hasta)> _reservados;
    private BuscadorPuertos _buscador;
    private ResultadoPuerto? _puerto;
    private bool? _carpetaConArchivos;
    // La carpeta se consulta en cada pasada del enlace de datos, y cada consulta toca
    // el disco.
    private string? _errorCarpeta;
    private bool _errorCarpetaListo;

    private BuscadorPuertos NuevoBuscador(string sitio) =>
        new(_puertosDeSitios, _s.PuertoLibre, _reservados, sitio);

    public string Sitio
    {
        get => _sitio;
        set
        {
            if (!Set(ref _sitio, value))
                return;
            // La carpeta por defecto depende del nombre del sitio, así que se sigue
            // si el usuario no la ha escrito a mano.
            if (!_carpetaEditada)
            {
                // Writes the field instead of going through Carpeta, because the setter would mark
                // the folder as hand-edited and stop it from following the name.
                _carpeta = ValidacionInstalacion.CarpetaPorDefecto(value);
                _carpetaConArchivos = null;
                _instalarConArchivos = false;
                Avisar(nameof(InstalarConArchivos));
                _errorCarpetaListo = false;
                Cambio(nameof(Carpeta));
                Avisar(nameof(ErrorCarpeta));
                // Sin esto, cambiar el nombre del sitio dejaba la pregunta de la carpeta con
                // la respuesta de la carpeta anterior y el botón apagado en silencio.
                Avisar(nameof(CarpetaTieneArchivos));
            }
            // Port checks depend on the site name, so the cached port result is dropped along with
            // the finder.
            _buscador = NuevoBuscador(value);
            _puerto = null;
            Cambio(nameof(ErrorSitio));
            Avisar(nameof(ErrorPuerto));
            Avisar(nameof(PuertoSugerido));
        }
    }

    private string _sitio;

    public string Carpeta
    {
        get => _carpeta;
        set
        {
            // Leaves early before the caches are cleared, so assigning the same folder keeps the
            // disk results already read.
            if (_carpeta == value)
                return;
            // The caches are cleared before Set raises the change, so bindings that re-read right
            // away see fresh values.
            _carpetaConArchivos = null;
            _errorCarpetaListo = false;
            Set(ref _carpeta, value);
            _carpetaEditada = true;
            // La respuesta de la carpeta anterior no vale para la nueva.
            _instalarConArchivos = false;
            Avisar(nameof(InstalarConArchivos));
            Avisar(nameof(ErrorCarpeta));
            Cambio(nameof(CarpetaTieneArchivos));
        }
    }

    private string _carpeta;
    private bool _carpetaEditada;
    private bool _instalarConArchivos;

    public string PuertoTexto
    {
        get => _puertoTexto;
        set
        {
            if (!Set(ref _puertoTexto, value))
                return;
            _puerto = null;
            Cambio(nameof(ErrorPuerto));
            Avisar(nameof(PuertoSugerido));
        }
    }

    private string _puertoTexto;

    /// <summary>Direcciones que se ofrecen para elegir la del acceso directo.</summary>
    public IReadOnlyList<string> Direcciones { get; }

    public string DireccionAcceso
    {
        get => _direccionAcceso;
        set
        {
            if (!Set(ref _direccionAcceso, value))
                return;
            Avisar(nameof(ErrorDireccionAcceso));
            Avisar(nameof(PuedeSeguir));
        }
    }

    private string _direccionAcceso;

    public string? ErrorDireccionAcceso =>
        AccesoDirecto.EsIpv4(DireccionAcceso) ? null
        : "Escribe una dirección IPv4, como 192.168.1.20.";

    /// <summary>Sólo tiene sentido cuando la carpeta elegida ya existe con archivos.</summary>
    public bool InstalarConArchivos
    {
        get => _instalarConArchivos;
        set { if (Set(ref _instalarConArchivos, value)) Avisar(nameof(PuedeSeguir)); }
    }

    public string? ErrorSitio => ValidacionInstalacion.Sitio(Sitio, _iis);

    public string? ErrorCarpeta
    {
        get
        {
            // Computed once per folder; Sitio and Carpeta clear the flag whenever the folder
            // changes.
            if (!_errorCarpetaListo)
            {
                _errorCarpeta = ValidacionInstalacion.Carpeta(Carpeta);
                _errorCarpetaListo = true;
            }
            return _errorCarpeta;
        }
    }

    public bool CarpetaTieneArchivos
    {
        get
        {
            // A folder that failed validation is never probed on disk and is treated as having no
            // files.
            if (ErrorCarpeta is not null)
                return false;
            if (_carpetaConArchivos is { } conocido)
                return conocido;

            var existe = ValidacionInstalacion.CarpetaConArchivos(Carpeta);
            _carpetaConArchivos = existe;
            return existe;
        }
    }

    public string TextoCarpetaConArchivos =>
        "La carpeta ya existe y tiene archivos. Instalar ahí de todos modos";

    /// <summary>
    /// Computed lazily from the trimmed text and kept until the text or the site name changes.
    /// </summary>
    private ResultadoPuerto Puerto => _puerto ??= ValidacionInstalacion.Puerto(PuertoTexto.Trim(), _buscador);

    public string? ErrorPuerto => Puerto.Error;

    public int? PuertoSugerido => Puerto.Sugerido;

    public Comando ExaminarComando { get; }

    public Comando UsarSugeridoComando { get; }

    /// <summary>
    /// Short-circuit order keeps the disk probe from running while the site or folder is still
    /// invalid.
    /// </summary>
    public override bool PuedeSeguir =>
        ErrorSitio is null && ErrorCarpeta is null
        && (!CarpetaTieneArchivos || InstalarConArchivos)
        && ErrorPuerto is null
        && ErrorDireccionAcceso is null;

    /// <summary>Lo validado pasa al estado: el resumen y la instalación lo leen de ahí.</summary>
    public override Task<bool> AlSeguirAsync()
    {
        _e.Sitio = Sitio;
        _e.Carpeta = Carpeta;
        _e.Puerto = Puerto.Puerto;
        _e.DireccionAcceso = DireccionAcceso.Trim();
        return Task.FromResult(true);
    }

    public override IEnumerable<string> LineasRegistro() =>
    [
        $"Nombre del sitio de IIS -> {_e.Sitio}",
        $"Carpeta de instalación -> {_e.Carpeta}",
        $"Puerto -> {_e.Puerto}",
        $"Dirección del acceso directo -> {_e.DireccionAcceso}",
    ];

    /// <summary>
    /// Datos de IIS congelados en el momento de entrar a la pantalla.
    /// </summary>
    /// <remarks>
    /// Un recorrido de ServerManager ronda los 300 ms y saturaba la interfaz al escribir,
    /// así que se hace una sola vez al entrar. La contrapartida se aceptó a propósito: si
    /// entretanto se añade o se quita un sitio, esta pantalla muestra el estado de antes y
    /// el fallo salta en la pantalla que sigue. El resumen final vuelve a leer IIS al
    /// confirmar, de modo que no llega a escribirse nada que se haya borrado mientras
    /// tanto; lo que se pierde es el aviso temprano.
    /// </remarks>
    private sealed class IisInstantanea : IIis
    {
        private readonly IIis _real;
        private IReadOnlyDictionary<int, string>? _puertos;
        /// <summary>
        /// Existence answers are cached per name, ignoring case, so differently cased names share
        /// one lookup.
        /// </summary>
        private readonly Dictionary<string, bool> _nombres = new(StringComparer.OrdinalIgnoreCase);

        public IisInstantanea(IIis real) => _real = real;

        public IReadOnlyDictionary<int, string> PuertosDeSitios() =>
            _puertos ??= _real.PuertosDeSitios();

        public bool SitioOAppPoolExiste(string nombre)
        {
            if (!_nombres.TryGetValue(nombre, out var existe))
                _nombres[nombre] = existe = _real.SitioOAppPoolExiste(nombre);
            return existe;
        }

        /// <summary>
        /// The snapshot is used only for validation; any write through it throws instead of
        /// touching IIS.
        /// </summary>
        public void CrearOActualizarAppPool(string nombre) => throw new NotSupportedException();
        public void CrearOActualizarSitio(string nombre, string appPool, string carpeta, int puerto) =>
            throw new NotSupportedException();
        public void DetenerAppPool(string nombre) => throw new NotSupportedException();
        public void IniciarAppPool(string nombre) => throw new NotSupportedException();
        public void IniciarSitio(string nombre) => throw new NotSupportedException();
        /// <summary>
        /// Unlike ports and names, folders and pool applications are not cached and always go to
        /// the live IIS.
        /// </summary>
        public IReadOnlyDictionary<string, string> CarpetasDeSitios() => _real.CarpetasDeSitios();
        public void EliminarSitio(string nombre) => throw new NotSupportedException();
        public void EliminarAppPool(string nombre) => throw new NotSupportedException();
        public IReadOnlyList<string> AplicacionesDelAppPool(string nombre) =>
            _real.AplicacionesDelAppPool(nombre);
    }
}
