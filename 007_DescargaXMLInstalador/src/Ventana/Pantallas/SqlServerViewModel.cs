using DescargaXML.Core.Security;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>
/// Screen for the SQL Server instance, login and database name. Nothing reaches EstadoAsistente
/// until AlSeguirAsync has tested the connection and checked the database.
/// </summary>
public sealed class SqlServerViewModel : PantallaBase
{
    // Opción del desplegable para escribir un servidor que no aparece en la lista.
    public const string OtraInstancia = "Otra (escribirla)";

    private readonly EstadoAsistente _e;
    private readonly ISistema _s;
    private readonly ISqlAdmin _sql;

    private string _instanciaElegida;
    private string _instanciaOtra = "";
    private string _usuario;
    private string _password = "";
    private string _base;

    private ResultadoConexion? _conexion;
    /// <summary>
    /// The exact server, trimmed user and password last tested. Probada compares against it, so any
    /// edit makes an earlier result stale.
    /// </summary>
    private (string Servidor, string Usuario, string Password)? _probadoCon;
    private string? _mensajeConexion;
    private string? _errorBase;
    private bool _mostrarUsarBase;
    private bool _usarBaseExistente;
    private bool _ocupado;

    public SqlServerViewModel(EstadoAsistente e, ISistema s, ISqlAdmin sql)
    {
        _e = e;
        _s = s;
        _sql = sql;

        // The "other" option is appended last, so Instancias is never empty and Instancias[0]
        // below is valid even with no local instance.
        Instancias = s.InstanciasSqlLocales().Append(OtraInstancia).ToList();
        // A saved server missing from the local list is shown as typed text under the "other"
        // option, so it is kept.
        if (e.Servidor.Length > 0 && !Instancias.Contains(e.Servidor))
        {
            _instanciaElegida = OtraInstancia;
            _instanciaOtra = e.Servidor;
        }
        else
            _instanciaElegida = e.Servidor.Length > 0 ? e.Servidor : Instancias[0];

        _usuario = e.UsuarioSql;
        _password = e.PasswordSql;
        _base = e.Base;

        // Testing needs a server and a password. A blank user is allowed here, but it blocks
        // PuedeSeguir.
        ProbarComando = new Comando(ProbarAsync,
            () => Servidor.Length > 0 && Password.Length > 0,
            ex => MensajeConexion = ValidacionInstalacion.NoPudeProbarConexion(ex.Message));
    }

    public override string Titulo => "SQL Server";
    public override string Descripcion =>
        "Con este usuario Control Agent crea su base y lee las empresas del ADD. "
        + "La contraseña se guarda cifrada con la llave maestra.";

    public IReadOnlyList<string> Instancias { get; }

    public string InstanciaElegida
    {
        get => _instanciaElegida;
        set
        {
            if (!Set(ref _instanciaElegida, value)) return;
            Avisar(nameof(EsOtra));
            Invalidar();
        }
    }

    public bool EsOtra => InstanciaElegida == OtraInstancia;

    public string InstanciaOtra
    {
        get => _instanciaOtra;
        set { if (Set(ref _instanciaOtra, value)) Invalidar(); }
    }

    public string Usuario
    {
        get => _usuario;
        set { if (Set(ref _usuario, value)) Invalidar(); }
    }

    public string Password
    {
        get => _password;
        set { if (Set(ref _password, value)) Invalidar(); }
    }

    // La instancia que se instala: la elegida o la escrita a mano, ya sin espacios.
    public string Servidor => EsOtra ? InstanciaOtra.Trim() : InstanciaElegida;

    public bool Ocupado { get => _ocupado; private set => Set(ref _ocupado, value); }

    // Ya se probó exactamente este servidor con este usuario y esta contraseña.
    private bool Probada => _conexion is { Error: null }
        && _probadoCon == (Servidor, Usuario.Trim(), Password);

    // Lo único que confirma esta pantalla: que el servidor está probado y que el
    // usuario es sysadmin.
    public bool ConexionOk => _conexion is { Error: null, EsSysadmin: true } && Probada;

    public string? MensajeConexion { get => _mensajeConexion; private set => Set(ref _mensajeConexion, value); }

    // El usuario conectó pero no es sysadmin: la comprobación falló, pero no el comando
    // (sigue pudiendo usarse) — por eso el aviso es su propia propiedad y no un error en
    // MensajeConexion, que además se repinta con cada cambio y lo taparía.
    public bool MostrarAvisoSysadmin =>
        _conexion is { Error: null, EsSysadmin: false } && Probada;

    public string Base
    {
        get => _base;
        set
        {
            if (!Set(ref _base, value)) return;
            ErrorBase = ValidacionInstalacion.NombreBase(value);
            // La pregunta y la comprobación de la base solo valen para la que
            // preguntan: escribir otra borra la respuesta de la anterior.
            MostrarUsarBase = false;
            UsarBaseExistente = false;
            Avisar(nameof(PuedeSeguir));
        }
    }

    public string? ErrorBase { get => _errorBase; private set => Set(ref _errorBase, value); }

    public bool MostrarUsarBase { get => _mostrarUsarBase; private set => Set(ref _mostrarUsarBase, value); }
    public string TextoUsarBase =>
        ValidacionInstalacion.PreguntaBaseDeControlAgent(Base).Replace(" ¿Usarla?", "")
         + " Usarla y conservar sus datos.";
    public bool UsarBaseExistente { get => _usarBaseExistente; set => Set(ref _usarBaseExistente, value); }

    public Comando ProbarComando { get; }

    // No revisa la conexión: al seguir se prueba y se decide.
    public override bool PuedeSeguir =>
        Servidor.Length > 0
        && Usuario.Trim().Length > 0
        && Password.Length > 0
        && ValidacionInstalacion.NombreBase(Base) is null;

    private (string Servidor, string Usuario, string Password) ClaveActual =>
        (Servidor, Usuario.Trim(), Password);

    public async Task ProbarAsync()
    {
        // Se prueba lo escrito cuando empezó, no lo que haya cuando termina.
        var clave = ClaveActual;
        Ocupado = true;
        try
        {
            var r = await ValidacionInstalacion.ConexionAsync(_sql, clave.Servidor, clave.Usuario, clave.Password);
            // The fields changed during the await. The result is dropped so it is never stored
            // against a key it was not tested with.
            if (ClaveActual != clave) return;
            _conexion = r;
            _probadoCon = clave;
            MensajeConexion = r.Error
                ?? (r.EsSysadmin
                    ? ValidacionInstalacion.ConexionCorrecta(clave.Servidor)
                    : "Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol.");
            Avisar(nameof(ConexionOk));
            Avisar(nameof(MostrarAvisoSysadmin));
        }
        finally { Ocupado = false; }
    }

    public override async Task<bool> AlSeguirAsync()
    {
        // Si ya se probó y nada cambió, seguir es inmediato. Si no, se prueba antes
        // de avanzar — y de ejecutar nada, que es lo que esta pantalla evita.
        var clave = ClaveActual;
        var baseElegida = Base;
        // Antes de probar se recuerda la respuesta.
        var usarBase = UsarBaseExistente;

        // ProbarAsync is called directly here, not through the command, so its exceptions land in
        // this catch and not in AlFallar.
        try { if (!Probada) await ProbarAsync(); }
        catch (Exception ex) { MensajeConexion = ValidacionInstalacion.NoPudeProbarConexion(ex.Message); return false; }

        // Mientras se conectaba, el usuario pudo cambiar o borrar algo: se prueba otra vez.
        if (ClaveActual != clave || Base != baseElegida || !Probada) return false;

        // Probada was checked just above, so _conexion is set here.
        var r = _conexion!;
        if (r.Error is not null) return false;
        if (!r.EsSysadmin)
        {
            // Se repone el texto antes de negarse a seguir.
            MensajeConexion = "Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol.";
            return false;
        }

        IReadOnlyList<SecretoBase> secretos = [];
        var pideLlave = false;
        string? avisoBase;
        try
        {
            var estado = await _sql.EstadoBaseAsync(r.Master, baseElegida);
            // Repeated after every await: the database answer only belongs to the values it was
            // asked with.
            if (ClaveActual != clave || Base != baseElegida || !Probada) return false;

            if (estado == EstadoBase.Ajena)
            {
                ErrorBase = ValidacionInstalacion.MensajeBaseAjena(baseElegida);
                return false;
            }
            // A database already used by this product is reused only after the operator ticks the
            // checkbox. The first pass shows the question and stops.
            if (estado == EstadoBase.DeXmlAgent)
            {
                if (!usarBase)
                {
                    MostrarUsarBase = true;
                    Avisar(nameof(TextoUsarBase));
                    return false;
                }
                avisoBase = ValidacionInstalacion.AvisoBaseReutilizada(baseElegida);
                secretos = await _sql.LeerSecretosAsync(Modelo.Cadenas.Base(clave.Servidor, clave.Usuario, clave.Password, baseElegida));
                if (ClaveActual != clave || Base != baseElegida || !Probada) return false;

                // The secrets already stored in that database decide whether a later screen asks
                // for the original master key.
                pideLlave = LlaveMaestra.PideLlaveOriginal(secretos, _s);
            }
            else avisoBase = null;
        }
        catch (Exception ex) { MensajeConexion = ValidacionInstalacion.NoPudeComprobarBase(ex.Message); return false; }

        // Recién ahora se entrega.
        _e.AvisoBase = avisoBase;
        _e.SecretosBase = secretos;
        _e.PideLlave = pideLlave;
        // Key answers from an earlier pass are reset, since the secrets they referred to may now
        // differ.
        _e.LlaveCapturada = null;
        _e.SinLlaveOriginal = false;
        _e.LlaveCambiara = false;
        _e.AvisoLlave = null;
        _e.Servidor = clave.Servidor;
        _e.UsuarioSql = clave.Usuario;
        _e.PasswordSql = clave.Password;
        _e.Base = baseElegida;
        return true;
    }

    // La contraseña no aparece: queda en su propio renglón, oculta.
    public override IEnumerable<string> LineasRegistro() =>
    [
        $"Instancia de SQL Server -> {_e.Servidor}",
        $"Usuario de SQL Server -> {_e.UsuarioSql}",
        $"Contraseña de '{_e.UsuarioSql}' -> (oculto)",
        $"Nombre de la base de Control Agent -> {_e.Base}",
    ];

    /// <summary>
    /// Any change to server, user or password drops the test result and the reuse answer. Both must
    /// be obtained again for the new values.
    /// </summary>
    private void Invalidar()
    {
        _conexion = null;
        _probadoCon = null;
        MensajeConexion = null;
        MostrarUsarBase = false;
        UsarBaseExistente = false;
        ErrorBase = ValidacionInstalacion.NombreBase(Base);
        Avisar(nameof(Servidor));
        Avisar(nameof(ConexionOk));
        Avisar(nameof(MostrarAvisoSysadmin));
        Avisar(nameof(PuedeSeguir));
        ProbarComando?.Refrescar();
    }
}
