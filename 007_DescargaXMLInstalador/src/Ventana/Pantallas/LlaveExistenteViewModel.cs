/*
 * Shown when the database already holds encrypted data. It asks for the master key that opens that
 * data or, except when correcting the key, lets the user go on with a new one. AlSeguirAsync
 * checks the typed key's format, classifies which stored secrets the key opens, and writes the
 * decision into EstadoAsistente. That decision covers the captured key, whether it was skipped,
 * whether the machine variable will change, and a warning when the key opens only some secrets.
 */
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Pasos;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>
/// La base ya tiene datos cifrados: pide la llave maestra que los abre o permite seguir con una nueva.
/// </summary>
public sealed class LlaveExistenteViewModel : PantallaBase
{
    public const string TextoSinLlave = "No tengo la llave: seguir con una nueva";

    private readonly EstadoAsistente _e;
    private readonly ISistema _s;
    private bool _sinLlave;
    private bool _mostrarLlave;
    private string? _error;
    private string _llave = "";

    public LlaveExistenteViewModel(EstadoAsistente e, ISistema s)
    {
        _e = e;
        _s = s;
    }

    public override string Titulo => NavegadorAsistente.Titulo(Pantalla.LlaveExistente, _e.Accion);

    public override string Descripcion
    {
        get
        {
            var datos = LlaveMaestra.DescribirDatos(_e.SecretosBase);
            // For a key correction, an empty DescribirDatos result drops the parenthesized data
            // summary.
            if (_e.Accion == AccionAsistente.CorregirLlave)
            {
                return datos.Length > 0
                    ? $"Esta base tiene datos cifrados ({datos}). Escribe la llave maestra que tenía " +
                      "este servidor antes de restaurar la base."
                    : "Escribe la llave maestra que tenía este servidor antes de restaurar la base.";
            }
            return $"Esta base ya tiene datos cifrados ({datos}). Escribe la llave maestra que " +
                   "guardaste cuando instalaste Control Agent con esta base.";
        }
    }

    /// <summary>
    /// When correcting the key the user must supply it, so the option to skip it is not offered.
    /// </summary>
    public bool MostrarCasillaSinLlave => _e.Accion != AccionAsistente.CorregirLlave;

    /// <summary>Llave maestra tal como la copió (44 caracteres, <c>=</c> final incluido).</summary>
    public string Llave
    {
        get => _llave;
        set
        {
            // Editing the key clears any earlier error and re-evaluates PuedeSeguir.
            if (Set(ref _llave, value))
            {
                Error = null;
                Avisar(nameof(PuedeSeguir));
            }
        }
    }

    /// <summary>No tengo la llave: seguir con una nueva. Los datos cifrados quedarán ilegibles.</summary>
    public bool SinLlave
    {
        get => _sinLlave;
        set
        {
            // Returns early when nothing changed, so an existing error is cleared only on a real
            // toggle.
            if (!Set(ref _sinLlave, value)) return;
            Error = null;
            Avisar(nameof(MostrarCampo));
            Avisar(nameof(PuedeSeguir));
        }
    }

    public bool MostrarCampo => !SinLlave;

    public bool MostrarLlave
    {
        get => _mostrarLlave;
        set
        {
            if (Set(ref _mostrarLlave, value)) Avisar(nameof(TextoMostrar));
        }
    }

    public string TextoMostrar => MostrarLlave ? "Ocultar la llave" : "Mostrar la llave";

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public override string TextoSiguiente => "Siguiente";

    /// <summary>
    /// A checked SinLlave counts only where the checkbox is visible, so a stale true cannot enable
    /// the button during a key correction. Otherwise any non-blank text enables it, and the real
    /// check happens in AlSeguirAsync.
    /// </summary>
    public override bool PuedeSeguir => (SinLlave && MostrarCasillaSinLlave) || Llave.Trim().Length > 0;

    public override Task<bool> AlSeguirAsync()
    {
        // Resets the warning first so that a warning from an earlier attempt does not survive a
        // new choice.
        _e.AvisoLlave = null;
        if (SinLlave && MostrarCasillaSinLlave)
        {
            // Skipping the key also discards any key captured earlier and records that the machine
            // key will not change.
            _e.SinLlaveOriginal = true;
            _e.LlaveCapturada = null;
            _e.LlaveCambiara = false;
            return Task.FromResult(true);
        }
        var escrita = Llave.Trim();
        // The format is checked before any secret is tried, so a malformed key stops here.
        if (!VerificadorLlave.EsLlaveValida(escrita))
        {
            Error = "La llave maestra son 44 caracteres en base64; revisa que la copiaste completa.";
            return Task.FromResult(false);
        }
        var c = VerificadorLlave.Clasificar(_e.SecretosBase, escrita);
        // A key that opens none of the secrets is rejected only when secrets exist; with an empty
        // SecretosBase this check never rejects.
        if (c.Abiertos == 0 && _e.SecretosBase.Count > 0)
        {
            Error = "Esa llave no abre los datos de esta base.";
            return Task.FromResult(false);
        }
        // A partial match is accepted with a warning, e.g. opening 3 of 5 secrets gives "La llave
        // abre 3 de 5 datos cifrados".
        if (c.NoAbiertos.Count > 0)
        {
            _e.AvisoLlave = $"La llave abre {c.Abiertos} de {_e.SecretosBase.Count} datos cifrados; " +
                            "los demás quedan ilegibles.";
        }
        _e.LlaveCapturada = escrita;
        _e.SinLlaveOriginal = false;
        // La que hay en la variable no se cambia si vale lo mismo: la promesa del aviso es no tocarla.
        _e.LlaveCambiara = !string.Equals(
            _s.LeerVariableMaquina("DESCARGAXML_MASTER_KEY"), escrita, StringComparison.Ordinal);
        return Task.FromResult(true);
    }

    /// <summary>
    /// The typed key is never written to the log; the log only records whether it was skipped.
    /// </summary>
    public override IEnumerable<string> LineasRegistro() => _e.SinLlaveOriginal
        ? new[] { "Llave maestra de la base -> " + TextoSinLlave }
        : new[] { "Llave maestra de la base -> (oculta)" };
}
