/*
 * Re-encrypts the secrets an installation keeps in its database with a master key the operator
 * types, and leaves the machine variable holding that key. PrepararAsync reads instalacion.json
 * and, when the server's current key builds a connection, reads the database secrets into a plan;
 * EjecutarAsync takes that plan and the typed key. It checks the key, makes sure one of the two
 * keys opens the saved SQL password, backs up the database, stops the app pool, re-encrypts the
 * secrets only the server key opens, and starts everything again. TextosResultado turns the counts
 * into text for the window.
 */
using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Lo leído antes de tocar nada: los secretos de la base y la llave del servidor.</summary>
public sealed record PlanCorreccionLlave(
    string Carpeta,
    ConfiguracionInstalacion Config,
    string LlaveServidor,
    IReadOnlyList<SecretoBase> Secretos)
{
    /// <summary>
    /// Shows only the folder and the secret count, leaving the server key and the configuration out
    /// of the text.
    /// </summary>
    public override string ToString() => $"PlanCorreccionLlave({Carpeta}, secretos {Secretos.Count})";
}

/// <summary>Lo que pasó; <see cref="IlegiblesPorTabla"/> son datos que ninguna de las dos llaves abrió.</summary>
public sealed record ResultadoCorreccionLlave(
    int Dejados,
    int Recifrados,
    IReadOnlyDictionary<string, int> IlegiblesPorTabla);

/// <summary>
/// Corrige la llave con la que la instalación guardada cifra la base: escribes la que <b>se instaló</b>
/// y se arregla.
/// </summary>
public sealed class EjecucionCorreccionLlave
{
    private readonly ISistema _s;
    private readonly IIis _iis;
    private readonly ISqlAdmin _sql;
    private readonly ServicioActualizacion _actualizador;

    /// <summary>
    /// Both PrepararAsync and EjecutarAsync throw this before reading or changing anything when the
    /// configuration has ProcesarJobs set to false.
    /// </summary>
    public const string AvisoCopia =
        "Esta instalación es una copia: la llave maestra es de todo el servidor y la usa producción. " +
        "Corrige la llave desde la instalación de producción.";

    public EjecucionCorreccionLlave(ISistema sistema, IIis iis, ISqlAdmin sql, ServicioActualizacion actualizador)
    {
        _s = sistema;
        _iis = iis;
        _sql = sql;
        _actualizador = actualizador;
    }

    /// <summary>Lee los secretos con la llave que trae el servidor.</summary>
    public async Task<PlanCorreccionLlave> PrepararAsync(string carpeta)
    {
        var config = ConfiguracionInstalacion.Leer(Path.Combine(carpeta, "instalacion.json"));
        if (config.ProcesarJobs == false)
            throw new ErrorInstalacion(AvisoCopia);

        // The variable may be missing or malformed; CadenaCon then returns null, secretos stays
        // empty and the plan is still built.
        var llaveServidor = _s.LeerVariableMaquina("DESCARGAXML_MASTER_KEY");
        IReadOnlyList<SecretoBase> secretos = Array.Empty<SecretoBase>();
        var cadena = CadenaCon(config, llaveServidor);
        if (cadena is not null)
        {
            // Any failure while reading is rethrown as ErrorInstalacion with the original message
            // appended.
            try { secretos = await _sql.LeerSecretosAsync(cadena); }
            catch (Exception ex) { throw new ErrorInstalacion("No pude leer la base: " + ex.Message); }
        }
        return new PlanCorreccionLlave(carpeta, config, llaveServidor, secretos);
    }

    /// <summary>
    /// Lo que dejó guardado la instalación puede abrirse con la llave de este servidor (cuando corriges
    /// solo la variable sale sola) o estar cifrado con la llave que escribiste (cuando corriges ambas):
    /// los mismos secretos se vuelven a cifrar con la llave nueva. Si ninguna abre la contraseña de SQL,
    /// no hay con qué conectar y no toca nada.
    /// </summary>
    public async Task<ResultadoCorreccionLlave> EjecutarAsync(
        PlanCorreccionLlave plan, string k1, ReinicioIis reinicio, IProgress<AvanceInstalacion> p)
    {
        var config = plan.Config;
        if (config.ProcesarJobs == false)
            throw new ErrorInstalacion(AvisoCopia);

        var carpeta = plan.Carpeta;
        var rutaJson = Path.Combine(carpeta, "instalacion.json");
        var identidad = "IIS APPPOOL\\" + config.AppPool;

        p.Report(AvanceInstalacion.Info("Comprobando la llave…", 0));
        // The typed key is validated before any change; the message describes the expected form as
        // 44 base64 characters.
        if (!VerificadorLlave.EsLlaveValida(k1))
            throw new ErrorInstalacion("La llave maestra son 44 caracteres en base64; revisa que la copiaste completa.");

        var protectorK1 = new AesGcmSecretProtector(k1);
        // k2 stays null when the server key is absent or invalid, so every later step that needs
        // it is skipped.
        var k2 = VerificadorLlave.EsLlaveValida(plan.LlaveServidor) ? plan.LlaveServidor! : null;
        var sinContrasena = string.IsNullOrEmpty(config.Sql.PasswordCifrado);
        // sqlConK1 picks the key used to build the connection and decides whether the stored
        // password must be re-encrypted further down.
        var sqlConK1 = !sinContrasena && VerificadorLlave.Abre(k1, config.Sql.PasswordCifrado!);
        // Example: a password is stored, k1 does not open it, and k2 is null. The method throws
        // here, before the backup, and nothing has changed.
        if (!sinContrasena && !sqlConK1
            && (k2 is null || !VerificadorLlave.Abre(k2, config.Sql.PasswordCifrado!)))
            throw new ErrorInstalacion(
                "Ni la llave que escribiste ni la del servidor abren la contraseña de SQL de Control Agent; no cambié nada.");

        // With no stored password, the connection uses integrated security instead of decrypting
        // anything.
        var cadenaApp = sinContrasena
            ? CadenaAppSinContrasena(config)
            : config.ArmarConexiones(sqlConK1 ? protectorK1 : new AesGcmSecretProtector(k2!)).AppDb;
        await EjecucionInstalacion.AsegurarSysadminAsync(
            _sql, Cadenas.MasterDesde(cadenaApp), true, config.ProcesarJobs == false);

        p.Report(AvanceInstalacion.Info("Respaldando la base…", 1));
        string respaldo;
        try
        {
            // The backup comes before any write. If it fails, the method aborts with nothing
            // modified, and the returned path is reported and repeated in the failure message
            // below.
            respaldo = await _sql.RespaldarAsync(Cadenas.MasterDesde(cadenaApp), config.Sql.Base, "antes_corregir_llave");
        }
        catch (Exception ex)
        {
            throw new ErrorInstalacion("No pude respaldar la base; no se cambió nada. " + ex.Message);
        }
        p.Report(AvanceInstalacion.Info("Respaldo: " + respaldo));

        p.Report(AvanceInstalacion.Inicio(2));
        // Reads the secrets again through cadenaApp rather than using the plan's list.
        var secretos = await _sql.LeerSecretosAsync(cadenaApp);
        // An empty database passes. Otherwise the key must open at least one secret, and this is
        // checked before any service is stopped.
        if (secretos.Count > 0 && VerificadorLlave.Clasificar(secretos, k1).Abiertos == 0)
            throw new ErrorInstalacion("Esa llave no abre ningún dato de esta base; no cambié nada.");

        // Services are stopped only after every check and the backup, so a rejected key leaves the
        // site running.
        _actualizador.DetenerSiExiste(p, carpeta, config.ProcesarJobs);
        p.Report(AvanceInstalacion.Info("Deteniendo Control Agent…"));
        _iis.DetenerAppPool(config.AppPool);

        try
        {
            var protectorK2 = k2 is null ? null : new AesGcmSecretProtector(k2);
            var dejados = 0;
            var recifrados = 0;
            var recifrar = new List<SecretoBase>();
            var ilegibles = new Dictionary<string, int>();
            foreach (var secreto in secretos)
            {
                // Each secret is classified. If k1 opens it, it is left as is. If only k2 opens
                // it, it is decrypted with k2 and encrypted with k1. Otherwise it is counted as
                // unreadable under its table. Example: five secrets, three open with k1, one with
                // k2, and one in Empresas with neither gives Dejados 3, Recifrados 1 and
                // {Empresas: 1}.
                if (VerificadorLlave.Abre(k1, secreto.Valor))
                    dejados++;
                else if (protectorK2 is not null && VerificadorLlave.Abre(k2!, secreto.Valor))
                {
                    // The with expression keeps every other field of the row and replaces only
                    // Valor.
                    recifrar.Add(secreto with { Valor = protectorK1.Protect(protectorK2.Unprotect(secreto.Valor)) });
                    recifrados++;
                }
                else
                    ilegibles[secreto.Tabla] = ilegibles.GetValueOrDefault(secreto.Tabla) + 1;
            }
            // Only re-encrypted rows are written; rows that were left alone or are unreadable are
            // not sent.
            if (recifrar.Count > 0)
            {
                p.Report(AvanceInstalacion.Info($"Volviendo a cifrar {recifrados} dato(s) con la llave que escribiste…"));
                await _sql.ReescribirSecretosAsync(cadenaApp, recifrar);
            }

            // Reaching here means k2 opened the password, as checked earlier. The password is
            // re-encrypted with k1, saved, and the file is protected again for the app pool
            // identity.
            if (!sinContrasena && !sqlConK1)
            {
                var plano = new AesGcmSecretProtector(k2!).Unprotect(config.Sql.PasswordCifrado!);
                config.Sql.PasswordCifrado = protectorK1.Protect(plano);
                config.Guardar(rutaJson);
                _s.ProtegerArchivo(rutaJson, identidad);
            }

            p.Report(AvanceInstalacion.Inicio(3));
            // The comparison is ordinal, so the variable is written only when it differs from the
            // typed key.
            if (!string.Equals(_s.LeerVariableMaquina("DESCARGAXML_MASTER_KEY"), k1, StringComparison.Ordinal))
                _s.FijarVariableMaquina("DESCARGAXML_MASTER_KEY", k1);

            p.Report(AvanceInstalacion.Inicio(4));
            // Any ReinicioIis value other than these two neither restarts IIS nor warns.
            if (reinicio == ReinicioIis.Reiniciar)
            {
                p.Report(AvanceInstalacion.Info("Reiniciando los servicios de IIS para que Control Agent vea la llave maestra…"));
                _s.ReiniciarIis();
            }
            else if (reinicio == ReinicioIis.NoReiniciar)
                p.Report(AvanceInstalacion.Aviso("Sin reiniciar los servicios de IIS, Control Agent no arrancará hasta que reinicies IIS o el servidor."));

            await CarpetaRespaldos.PrepararAsync(_s, _sql, Cadenas.MasterDesde(cadenaApp), config.AppPool, p, RutaRespaldos);

            _iis.IniciarAppPool(config.AppPool);
            _iis.IniciarSitio(config.Sitio);
            _actualizador.InstalarOAvisar(carpeta, config, p, false);
            var url = $"http://localhost:{config.Puerto}/Login";
            // A site that does not answer only produces a warning; the result is still returned.
            if (!await _s.RespondeAsync(url, ValidacionInstalacion.EsperaSitio, true))
                p.Report(AvanceInstalacion.Aviso($"Control Agent no respondió en {url}. Revisa el Visor de eventos (Aplicación)."));
            return new ResultadoCorreccionLlave(dejados, recifrados, ilegibles);
        }
        catch (Exception ex) when (ex is not ErrorInstalacion)
        {
            // ErrorInstalacion passes through unchanged, and any other exception is wrapped with
            // recovery advice. Running again with the same key works because secrets k1 already
            // opens are simply counted as left.
            throw new ErrorInstalacion(
                $"La corrección de la llave falló: {ex.Message}\nEl sitio quedó detenido. Corre Corregir la llave maestra otra vez con la misma llave " +
                $"(lo que ya quedó bien se respeta), o inicia el app pool {config.AppPool}. La base se respaldó en {respaldo}.");
        }
    }

    /// <summary>Carpeta donde quedan los respaldos de la base.</summary>
    public string RutaRespaldos { get; set; } = "C:\\ProgramData\\PelterioControlAgent\\Respaldos";

    /// <summary>Texto listo para la ventana; los ilegibles se dicen aparte.</summary>
    public static IReadOnlyList<string> TextosResultado(ResultadoCorreccionLlave r)
    {
        // The first line is always present, even when both counts are zero.
        var lineas = new List<string> { $"Se dejaron {r.Dejados} datos y se volvieron a cifrar {r.Recifrados}." };
        var ilegibles = DescribirIlegibles(r.IlegiblesPorTabla);
        if (ilegibles.Length > 0)
            lineas.Add("Quedaron ilegibles: " + ilegibles + ". Hay que volver a capturarlos.");
        return lineas;
    }

    /// <summary>Cuenta por dato y, en empresas, cuántas son.</summary>
    private static string DescribirIlegibles(IReadOnlyDictionary<string, int> porTabla)
    {
        var partes = new List<string>();
        // Tables follow the order of VerificadorLlave.Columnas. A table that is absent or has a
        // zero count is skipped, and a table not listed there is never mentioned.
        foreach (var columna in VerificadorLlave.Columnas)
        {
            if (!porTabla.TryGetValue(columna.Tabla, out var n) || n == 0)
                continue;
            // Example: Empresas with 2 gives the description followed by "de 2 empresas", and with
            // 1 gives "de 1 empresa". Other tables show only their description.
            partes.Add(columna.Tabla == "Empresas"
                ? $"{columna.Descripcion} de {n} empresa{(n == 1 ? "" : "s")}"
                : columna.Descripcion);
        }
        // Returns an empty string when nothing is unreadable, so TextosResultado adds no second
        // line.
        return string.Join(", ", partes);
    }

    /// <summary>
    /// Uses Windows integrated authentication against the configured server and database, and
    /// trusts the server certificate.
    /// </summary>
    private static string CadenaAppSinContrasena(ConfiguracionInstalacion config) =>
        new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = config.Sql.Servidor,
            InitialCatalog = config.Sql.Base,
            IntegratedSecurity = true,
            TrustServerCertificate = true
        }.ConnectionString;

    /// <summary>
    /// Returns null when the key is invalid or building the connections throws
    /// InvalidOperationException; any other exception reaches the caller.
    /// </summary>
    private static string? CadenaCon(ConfiguracionInstalacion config, string? llave)
    {
        if (!VerificadorLlave.EsLlaveValida(llave))
            return null;
        try { return config.ArmarConexiones(new AesGcmSecretProtector(llave!)).AppDb; }
        catch (InvalidOperationException) { return null; }
    }
}
