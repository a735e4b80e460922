/*
 * Screen model for the initial Control Agent user, shared by the create flow and the reset flow.
 * In reset mode, the name stays as loaded from EstadoAsistente and only a new password is asked
 * for. Typing updates the errors and PuedeSeguir through change notifications. The password rules
 * are checked only in AlSeguirAsync, which writes the trimmed name and the password back to the
 * shared state when they pass.
 */
using DescargaXML.Core.Servicios;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Ventana.Pantallas;

public sealed class UsuarioInicialViewModel : PantallaBase
{
    private readonly EstadoAsistente _e;
    private string _usuario;
    private string _password = "";
    private string _confirmacion = "";
    private string? _errorPassword;

    public UsuarioInicialViewModel(EstadoAsistente e)
    {
        _e = e;
        _usuario = e.UsuarioInicial;
        // The mode is fixed at construction, so a later change to e.Accion does not switch this
        // instance.
        SoloContrasena = e.Accion == AccionAsistente.Restablecer;
    }

    // Restablecer abre la misma página con el usuario fijado: solo cambia la contraseña.
    public bool SoloContrasena { get; }

    public override string Titulo => NavegadorAsistente.Titulo(Pantalla.UsuarioInicial, _e.Accion);
    public override string Descripcion => SoloContrasena
        ? $"Nueva contraseña para el usuario inicial '{Usuario}'. Sus sesiones abiertas se cerrarán."
        : "Con este usuario entras a Control Agent la primera vez. "
        + "Después puedes crear más desde Usuarios.";

    // Restablecer no crea nada: solo cambia la contraseña.
    public override string TextoSiguiente => SoloContrasena ? "Cambiar contraseña" : "Siguiente";

    public string Usuario
    {
        get => _usuario;
        set
        {
            // Fijado en restablecer: lo escrito no cambia al usuario.
            if (SoloContrasena || !Set(ref _usuario, value)) return;
            Cambio(nameof(ErrorUsuario));
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (!Set(ref _password, value)) return;
            // Any edit clears the previous rejection, so an old error never sits next to new text.
            ErrorPassword = null;
            Avisar(nameof(PuedeSeguir));
        }
    }

    public string Confirmacion
    {
        get => _confirmacion;
        set
        {
            if (!Set(ref _confirmacion, value)) return;
            ErrorPassword = null;
            Avisar(nameof(PuedeSeguir));
        }
    }

    // En restablecer no se elige el nombre: nunca hay error.
    public string? ErrorUsuario => SoloContrasena ? null : ServicioUsuarios.ValidarNombre(Usuario.Trim());
    public string? ErrorPassword { get => _errorPassword; private set => Set(ref _errorPassword, value); }

    /// <summary>
    /// This only requires both password boxes to be non-empty. A mismatch or a weak password is
    /// caught later by ValidarPassword.
    /// </summary>
    public override bool PuedeSeguir => ErrorUsuario is null && Password.Length > 0 && Confirmacion.Length > 0;

    public override Task<bool> AlSeguirAsync()
    {
        var error = ServicioUsuarios.ValidarPassword(Password, Confirmacion);
        if (error is not null)
        {
            ErrorPassword = error;
            return Task.FromResult(false);
        }
        // The name is stored trimmed, matching what ErrorUsuario validated. For example, " admin "
        // becomes "admin".
        _e.UsuarioInicial = Usuario.Trim();
        _e.PasswordInicial = Password;
        return Task.FromResult(true);
    }

    public override IEnumerable<string> LineasRegistro()
    {
        if (!SoloContrasena)
            yield return $"Usuario inicial de Control Agent -> {_e.UsuarioInicial}";

        // The password itself is never written to the log; only a placeholder line is written.
        yield return SoloContrasena
            ? "Contraseña nueva -> (oculto)"
            : "Contraseña del usuario inicial -> (oculto)";
    }
}
