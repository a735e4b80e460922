using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DescargaXML.Instalador.Pasos;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Una línea del resumen: etiqueta y valor.</summary>
public sealed record LineaResumen(string Etiqueta, string Valor);

/// <summary>
/// Resumen de lo que la acción va a hacer. Las acciones comparten la pantalla;
/// cada una cambia lo que muestra y a qué pregunta el usuario confirma.
/// </summary>
public sealed class ResumenViewModel : PantallaBase
{
    /// <summary>Texto del botón que confirma, por acción; lo usa la barra de abajo.</summary>
    public override string TextoSiguiente => _e.Accion switch
    {
        AccionAsistente.Actualizar => "Actualizar",
        AccionAsistente.Reparar => "Reparar",
        AccionAsistente.CorregirLlave => "Corregir",
        _ => "Instalar",
    };

    /// <summary>
    /// Everything shown here is fixed when the screen is built: the summary lines, warnings, the
    /// restart question and the old-package check do not follow later changes to the state.
    /// </summary>
    public override string Titulo => "Resumen";

    public override string Descripcion =>
        "Revisa antes de empezar. Hasta aquí no se ha cambiado nada en el servidor.";

    /// <summary>Lo que se va a instalar o corregir; cambia por acción.</summary>
    public IReadOnlyList<LineaResumen> Lineas { get; }

    /// <summary>
    /// Avisos que se muestran aparte. Algunos los pinta la pantalla anterior y no llegan
    /// aquí; estos los produce la propia instalación.
    /// </summary>
    public IReadOnlyList<string> Avisos { get; }

    /// <summary>
    /// Pregunta por el reinicio de los servicios de IIS cuando se instala o se corrige la
    /// llave con una llave nueva y IIS ya estaba activo: el reinicio detendría unos
    /// segundos a todos los sitios del servidor, así que se explica pero es el usuario
    /// quien lo decide.
    /// </summary>
    public bool MostrarReinicio { get; }

    /// <summary>
    /// El texto que explica el reinicio, también en la revisión. Completo, sin acortar:
    /// la respuesta depende de entenderlo entero — qué detiene, por cuánto y qué pasa si
    /// se omite.
    /// </summary>
    public const string TextoReinicio =
        "Reiniciar los servicios de IIS al instalar. Detiene unos segundos los otros sitios "
        + "de este servidor; sin esto, Control Agent no arranca hasta que reinicies IIS o el "
        + "servidor.";

    /// <summary>
    /// Starts as true so that, when the restart question is hidden, the decision made on confirming
    /// still receives a "yes" from the user.
    /// </summary>
    private bool _reiniciarIis = true;

    /// <summary>
    /// Al confirmar, <see cref="EjecucionInstalacion.DecidirReinicio"/> combina esto con
    /// si la llave es nueva y si IIS ya estaba activo.
    /// </summary>
    public bool ReiniciarIis { get => _reiniciarIis; set => Set(ref _reiniciarIis, value); }

    /// <summary>
    /// Sólo se pregunta cuando el paquete es más viejo que lo instalado; ante este caso el
    /// botón de confirmarlo no puede quedar activo en silencio.
    /// </summary>
    public bool PaqueteMasViejo { get; }

    /// <summary>Texto de la confirmación, igual en la pantalla y en el registro.</summary>
    public string TextoPaqueteViejo =>
        "El paquete es más viejo que lo instalado. Instalarlo de todos modos";

    private bool _confirmaPaqueteViejo;

    public bool ConfirmaPaqueteViejo
    {
        get => _confirmaPaqueteViejo;
        // Set only returns true on a real change, and only then is the button state re-evaluated.
        set { if (Set(ref _confirmaPaqueteViejo, value)) Avisar(nameof(PuedeSeguir)); }
    }

    /// <summary>Sin la confirmación, el botón queda apagado y los motivos se ven aquí mismo.</summary>
    public override bool PuedeSeguir => !PaqueteMasViejo || ConfirmaPaqueteViejo;

    public ResumenViewModel(EstadoAsistente e, string versionPaquete)
    {
        _e = e;

        // For Actualizar, the backup folder is the install folder without trailing separators plus
        // "_anterior", e.g. "C:\sitios\CA\" becomes "C:\sitios\CA_anterior".
        Lineas = e.Accion switch
        {
            AccionAsistente.Actualizar =>
            [
                new("Carpeta", e.Actualizacion.Carpeta),
                new("Versión instalada", e.Actualizacion.Instalada.ToString(3)),
                new("Versión del paquete", versionPaquete),
                new("Antes de copiar",
                    $"Se respalda la base {e.Actualizacion.Config.Sql.Base} y la versión actual "
                    + $"queda en {e.Actualizacion.Carpeta.TrimEnd('\\', '/')}_anterior."),
                new("Durante la actualización", "El sitio se detiene unos minutos."),
            ],
            AccionAsistente.Reparar =>
            [
                new("Carpeta", e.Reparacion.Carpeta),
                new("Sitio de IIS", e.Reparacion.Config.Sitio),
                new("Puerto", $"{e.Reparacion.Config.Puerto} (se abre en el firewall de Windows)"),
                new("Base", e.Reparacion.Config.Sql.Base),
                new("Usuario inicial", e.Reparacion.FaltaUsuarioInicial
                    ? e.UsuarioInicial : "Ya existe; no se crea otro."),
            ],
            AccionAsistente.Restablecer =>
                // La cabecera de página ya dice cuál es la acción, y el título no repite la
                // acción como una línea más que se lee igual.
                [],
            AccionAsistente.CorregirLlave =>
            [
                new("Acción", "Corregir la llave maestra"),
                new("Base", e.CorreccionLlave.Config.Sql.Base),
                new("Antes de cambiar", $"Se respalda la base {e.CorreccionLlave.Config.Sql.Base} antes de cambiar nada."),
                new("Llave maestra", TextoLlave(e)),
            ],
            _ =>
            [
                new("SQL Server", $"{e.Servidor} (usuario {e.UsuarioSql})"),
                new("Base", e.Base),
                new("Sitio de IIS", e.Sitio),
                new("Carpeta", e.Carpeta),
                new("Puerto", $"{e.Puerto} (se abre en el firewall de Windows)"),
                new("ADD", e.UrlAdd),
                new("Usuario inicial", e.UsuarioInicial),
                new("Llave maestra", TextoLlave(e)),
            ],
        };

        // When IIS is first enabled by this install, no other site can be interrupted, so the
        // restart is stated as a fact instead of asked.
        if (e.Accion == AccionAsistente.Instalar && LlaveNueva(e) && !e.IisYaActivo)
            Lineas = [.. Lineas, new("Reiniciar IIS", "sí (IIS se activa en esta instalación)")];

        // OfType drops the warnings that are null, keeping the order ADD, base, key; the list is
        // empty when none is set.
        Avisos = new[] { e.AvisoAdd, e.AvisoBase, e.AvisoLlave }.OfType<string>().ToList();

        // The pattern binds tighter than &&, so this reads (Instalar or CorregirLlave) and new key
        // and IIS already active.
        MostrarReinicio = e.Accion is AccionAsistente.Instalar or AccionAsistente.CorregirLlave
            && LlaveNueva(e)
            && e.IisYaActivo;
        // Only an update can be blocked by an older package; every other action never needs the
        // confirmation.
        PaqueteMasViejo = e.Accion == AccionAsistente.Actualizar
            && e.Actualizacion.PaqueteMasViejo;
    }

    /// <summary>
    /// Lleva la decisión tomada aquí al estado, antes de que se escriba nada en el
    /// servidor.
    /// </summary>
    public override Task<bool> AlSeguirAsync()
    {
        // This runs for every action, even when the question was hidden, so the decision always
        // sees the current key and IIS status.
        _e.Reinicio = EjecucionInstalacion.DecidirReinicio(
            LlaveNueva(_e), _e.IisYaActivo, ReiniciarIis);
        return Task.FromResult(true);
    }

    /// <inheritdoc/>
    public override IEnumerable<string> LineasRegistro()
    {
        // The restart answer is logged only when it was actually asked.
        foreach (var (Etiqueta, Valor) in Lineas)
            yield return $"Resumen · {Etiqueta}: {Valor}";
        if (MostrarReinicio)
            yield return $"Reiniciar IIS: {(ReiniciarIis ? "sí" : "no")}";
        yield return $"Confirmado: {TextoSiguiente}";
    }

    private readonly EstadoAsistente _e;

    /// <summary>
    /// The key counts as new both when none exists yet and when the existing one is about to
    /// change.
    /// </summary>
    private static bool LlaveNueva(EstadoAsistente e) => !e.LlaveExiste || e.LlaveCambiara;

    /// <summary>
    /// Las tres claves que puede haber aquí: la que escribió el usuario, la que ya
    /// instaló este servidor y la recién generada. Generar no repara nada si ya
    /// había datos cifrados —quedan ilegibles— y por eso se dice aquí.
    /// </summary>
    private static string TextoLlave(EstadoAsistente e)
    {
        // A key typed by the user wins over every other case, including a base that already holds
        // encrypted data.
        if (e.LlaveCapturada != null)
            return "Se usa la llave que escribiste.";
        // The data-loss wording applies only when the original key is missing and the base holds
        // at least one secret.
        if (e.SinLlaveOriginal && e.SecretosBase.Count > 0)
        {
            // Un aviso aparte se perdería entre los del resumen, y sin firma FEL válida no se
            // emiten facturas: sólo el caso que pierde datos lo cambia (SC-35).
            return !e.LlaveExiste
                ? "Se genera una nueva. Los datos cifrados de la base quedarán ilegibles: "
                + "habrá que volver a cargar las e.firmas, la contraseña del correo y activar la licencia."
                : "Se usa la que ya tiene este servidor, que no abre los datos cifrados de la base: "
                + "habrá que volver a cargar las e.firmas, la contraseña del correo y activar la licencia.";
        }
        return !e.LlaveExiste
            ? "Se genera una nueva; la verás al terminar."
            : "Se usa la que ya tiene este servidor.";
    }
}
