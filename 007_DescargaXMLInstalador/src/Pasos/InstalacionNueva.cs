using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Flujos interactivos de Instalar.exe sobre la máquina real (Ejecucion* son la parte sin consola).</summary>
public sealed class InstalacionNueva
{
    /// <summary>Carpeta de destino del navegador del sitio.</summary>
    public const string CarpetaNavegadorDestino = @"C:\ProgramData\XMLAgent\navegador";

    /// <summary>Regla de entrada del firewall para el puerto del sitio.</summary>
    public static string NombreReglaFirewall(int puerto) => $"XML Agent ({puerto})";

    private readonly IConsola _c;
    private readonly ISistema _s;
    private readonly IIis _iis;
    private readonly ISqlAdmin _sql;
    private readonly EjecucionInstalacion _ejecucion;

    public InstalacionNueva(
        IConsola consola, ISistema sistema, IIis iis, ISqlAdmin sql,
        RutasPaquete paquete, ServicioActualizacion actualizador, RegistroAplicacion registro)
    {
        _c = consola;
        _s = sistema;
        _iis = iis;
        _sql = sql;
        _ejecucion = new EjecucionInstalacion(sistema, iis, sql, paquete, actualizador, registro);
    }

    /// <summary>Captura, previsualiza, confirma y ejecuta una instalación desde cero.</summary>
    public async Task EjecutarAsync()
    {
        var captura = new CapturaDatos(_c, _s, _iis, _sql);
        var capturada = await captura.CapturarAsync().ConfigureAwait(false);
        MostrarResumen(capturada);
        // Cancelling here leaves the server untouched, because the master key is only read or
        // written after this confirmation.
        if (!_c.Confirmar("¿Instalar con estos datos?", true))
        {
            throw new InstalacionCancelada("Instalación cancelada; no se cambió nada.");
        }

        // Read IIS state before anything else. Installation may activate IIS later, and only an
        // IIS that was already running needs a restart to pick up a newly written key.
        var iisActivo = _s.IisActivo();
        // generada is true for a freshly generated key, and also when a typed key replaced the
        // stored one.
        var (protector, generada) = LlaveMaestra.Asegurar(_c, _s, captura.LlaveCapturada);
        // Ask only when the key changed and IIS was already running. The || short-circuit skips
        // the question in every other case, and Enter defaults to yes.
        var hayQuePreguntar = generada && iisActivo;
        var reinicio = EjecucionInstalacion.DecidirReinicio(generada, iisActivo,
            !hayQuePreguntar || _c.Confirmar("IIS ya estaba encendido: para que Control Agent vea la llave maestra hay que reiniciar los servicios de IIS, lo que detiene unos segundos los otros sitios de este servidor. ¿Hacerlo ahora?", true));
        await _ejecucion.InstalarAsync(capturada, protector, reinicio, new ProgresoConsola(_c)).ConfigureAwait(false);
    }

    /// <summary>Repara una instalación existente; pide el usuario inicial si falta.</summary>
    public async Task RepararAsync(string carpeta)
    {
        var plan = await _ejecucion.PrepararReparacionAsync(carpeta).ConfigureAwait(false);
        // The warning is informational only. Repair continues even when the key does not open the
        // stored secrets.
        var aviso = await _ejecucion.AvisoLlaveOriginalAsync(plan.Config.ArmarConexiones(plan.Protector).AppDb)
            .ConfigureAwait(false);
        if (aviso is not null)
        {
            _c.Aviso(aviso);
        }

        await _ejecucion.RepararAsync(plan, plan.FaltaUsuarioInicial ? PedirUsuario() : null, new ProgresoConsola(_c)).ConfigureAwait(false);
    }

    /// <summary>Aplica una configuración no interactiva y pide el usuario inicial solo si falta.</summary>
    public async Task AplicarAsync(string carpeta, ConfiguracionInstalacion config, ISecretProtector protector, string? usuarioInicial, string? passwordInicial)
    {
        // Both values are needed. If only one is supplied, it is ignored and the user counts as
        // not given.
        var usuario = usuarioInicial is not null && passwordInicial is not null ? new UsuarioInicial(usuarioInicial, passwordInicial) : null;
        // The database is queried only when no user was supplied, and the user is asked only if it
        // is actually missing.
        if (usuario is null && await _ejecucion.FaltaUsuarioInicialAsync(config, protector).ConfigureAwait(false))
        {
            usuario = PedirUsuario();
        }
        await _ejecucion.AplicarAsync(carpeta, config, protector, usuario, new ProgresoConsola(_c)).ConfigureAwait(false);
    }

    private UsuarioInicial PedirUsuario()
    {
        var (usuario, password) = CapturaDatos.PedirUsuarioInicial(_c);
        return new UsuarioInicial(usuario, password);
    }

    private void MostrarResumen(DatosInstalacion d)
    {
        _c.Escribir("");
        _c.Escribir("Resumen:");
        _c.Escribir($"  SQL Server: {d.Servidor} (usuario {d.UsuarioSql})");
        _c.Escribir("  Base:       " + d.Base);
        _c.Escribir($"  Sitio:      {d.Sitio} en {d.Carpeta}, puerto {d.Puerto} (se abre en el firewall de Windows)");
        _c.Escribir("  ADD:        " + d.UrlAdd);
        _c.Escribir("  Usuario inicial: " + d.UsuarioInicial);
        _c.Escribir("");
    }
}

/// <summary>Resultado de preparar la llave ANTES de instalar: si nació en este servidor hay que mostrarla.</summary>
public sealed record LlavePreparada(ISecretProtector Protector, string? LlaveNueva, bool Reemplazo = false)
{
    /// <summary>True cuando se generó una llave nueva (no había ninguna en la máquina).</summary>
    public bool EsNueva => LlaveNueva is not null;

    /// <summary>
    /// The key text is left out so that logging this record never exposes it.
    /// </summary>
    public override string ToString() => $"LlavePreparada(nueva {EsNueva}, reemplazo {Reemplazo})";
}

/// <summary>
/// Ciclo de vida de la llave maestra (DESCARGAXML_MASTER_KEY), guardada como variable de máquina.
/// </summary>
public static class LlaveMaestra
{
    /// <summary>Variable de máquina donde vive la llave maestra.</summary>
    public const string Variable = "DESCARGAXML_MASTER_KEY";

    /// <summary>Mensaje cuando la llave capturada no tiene el formato de una llave maestra válida.</summary>
    public const string LlaveInvalida = "La llave maestra son 44 caracteres en base64; revisa que la copiaste completa.";

    public const string AvisoLlaveNoAbre =
        "La llave maestra de este servidor no abre los datos cifrados de la base: usa “Corregir la llave maestra”.";

    /// <summary>¿La máquina ya tiene llave maestra?</summary>
    public static bool Existe(ISistema sistema) =>
        !string.IsNullOrWhiteSpace(sistema.LeerVariableMaquina(Variable));

    /// <summary>
    /// True cuando hay secretos cifrados en la base y la llave de la máquina falta, no es válida
    /// o no abre ninguno de ellos.
    /// </summary>
    public static bool PideLlaveOriginal(IReadOnlyList<SecretoBase> secretos, ISistema sistema)
    {
        // With no encrypted secrets in the database there is nothing the key must open, so no
        // original key is requested.
        if (secretos.Count == 0) { return false; }
        var llave = sistema.LeerVariableMaquina(Variable);
        // A single secret that opens is enough. A missing or malformed key counts as not opening.
        return !VerificadorLlave.EsLlaveValida(llave)
            || VerificadorLlave.Clasificar(secretos, llave).Abiertos == 0;
    }

    /// <summary>
    /// Mensaje al empleado si la llave de la máquina no abre los datos de la base; null si todo
    /// abre bien o si no hay manera de comprobarlo.
    /// </summary>
    public static async Task<string?> AvisoSiNoAbreAsync(ISqlAdmin sql, ISistema sistema, string cadenaApp)
    {
        IReadOnlyList<SecretoBase> secretos;
        // Any failure reading the secrets, such as an unreachable database or a missing table,
        // yields no warning, because nothing could be verified.
        try { secretos = await sql.LeerSecretosAsync(cadenaApp).ConfigureAwait(false); }
        catch (Exception) { return null; }
        return PideLlaveOriginal(secretos, sistema) ? AvisoLlaveNoAbre : null;
    }

    /// <summary>"e.firmas de 2 empresas, secreto SMTP" — sólo lo que hay en la base.</summary>
    public static string DescribirDatos(IReadOnlyList<SecretoBase> secretos)
    {
        var partes = new List<string>();
        foreach (var columna in VerificadorLlave.Columnas)
        {
            // Every Columnas entry counts all rows of its table. Only Empresas gets a count with
            // plural: n=1 gives "empresa", n=2 gives "empresas".
            var n = secretos.Count(s => s.Tabla == columna.Tabla);
            if (n > 0)
            {
                partes.Add(columna.Tabla == "Empresas"
                    ? $"{columna.Descripcion} de {n} empresa{(n == 1 ? "" : "s")}"
                    : columna.Descripcion);
            }
        }
        return string.Join(", ", partes);
    }

    /// <summary>
    /// Deja la llave lista para cifrar instalaciones nuevas: usa la capturada (y la escribe si
    /// cambia), la que ya tiene la máquina o genera una nueva.
    /// </summary>
    public static LlavePreparada Preparar(ISistema sistema, string? capturada = null)
    {
        var llave = sistema.LeerVariableMaquina(Variable);

        // A typed key always wins over the stored one, even a valid different key. It is validated
        // before anything is written.
        if (capturada is not null) // corregir la llave: la operación consiste en usar esta
        {
            if (!VerificadorLlave.EsLlaveValida(capturada))
            {
                throw new ErrorInstalacion(LlaveInvalida);
            }
            // Ordinal comparison. Reemplazo is true only when the machine variable is actually
            // rewritten.
            var cambia = !string.Equals(llave, capturada, StringComparison.Ordinal);
            if (cambia) { sistema.FijarVariableMaquina(Variable, capturada); }
            // LlaveNueva stays null, so Asegurar never echoes back a key the user typed.
            return new LlavePreparada(new AesGcmSecretProtector(capturada), null, cambia);
        }

        // A stored value is reused without validation. A whitespace-only value counts as absent
        // and is overwritten below.
        if (!string.IsNullOrWhiteSpace(llave))
        {
            return new LlavePreparada(new AesGcmSecretProtector(llave), null);
        }

        // 32 random bytes encode to 44 base64 characters (11 groups of 4, with one '=' pad),
        // matching the length stated in LlaveInvalida.
        var nueva = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The key is stored before it is shown. If the user aborts at the prompt, it is already on
        // the machine.
        sistema.FijarVariableMaquina(Variable, nueva);
        return new LlavePreparada(new AesGcmSecretProtector(nueva), nueva);
    }

    /// <summary>Captura o reutiliza la llave antes de cifrar instalaciones nuevas y, si nació aquí, se muestra obligatoriamente para guardarla en otro lado.</summary>
    public static (ISecretProtector, bool) Asegurar(IConsola consola, ISistema sistema, string? capturada = null)
    {
        var preparada = Preparar(sistema, capturada);
        if (capturada is not null)
        {
            consola.Escribir("Uso la llave maestra que escribiste.");
            // For a typed key, a restart is requested only if the machine variable changed.
            return (preparada.Protector, preparada.Reemplazo);
        }
        if (!preparada.EsNueva)
        {
            consola.Escribir("Uso la llave maestra que ya tiene este servidor.");
            return (preparada.Protector, false);
        }

        consola.Escribir("Generé la llave maestra de Control Agent. Guárdala FUERA de este servidor (gestor de contraseñas):");
        consola.Escribir("sin ella, un respaldo de la base no sirve porque las e.firmas quedan ilegibles.");
        // Only this line uses EscribirSinRegistrar. Keep the key out of every Escribir call.
        consola.EscribirSinRegistrar("    " + preparada.LlaveNueva);
        // The answer is discarded. This is only a pause so the key is saved before continuing.
        consola.Preguntar("Presiona Enter cuando la hayas guardado", "");
        return (preparada.Protector, true); // hay que reiniciar IIS: toma la llave al arrancar
    }

    /// <summary>El servidor ya tiene instalación: la llave es obligatoria (sin ella no se pueden repetir datos cifrados).</summary>
    public static ISecretProtector Existente(ISistema sistema)
    {
        var llave = sistema.LeerVariableMaquina(Variable);
        // Unlike Preparar, this never generates a key: a new one could not read data encrypted
        // with the old key. Its format is not checked here.
        if (string.IsNullOrWhiteSpace(llave))
        {
            throw new ErrorInstalacion($"Este servidor no tiene la llave maestra ({Variable}). Sin ella no puedo leer la configuración instalada.");
        }
        return new AesGcmSecretProtector(llave);
    }
}
