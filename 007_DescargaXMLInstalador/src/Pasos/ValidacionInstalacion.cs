using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Qué dijo el servidor al probar la cadena y si quien entra puede crear y restaurar bases (ya armados, para que ningún paso junte cadenas).</summary>
public sealed record ResultadoConexion(string Master, string? Error, bool EsSysadmin)
{
    /// <summary>La cadena maestra lleva la contraseña: no sale en el texto.</summary>
    public override string ToString() => $"ResultadoConexion {{ Error = {Error}, EsSysadmin = {EsSysadmin} }}";
}

/// <summary>Lo que el wizard valida antes de dejarte avanzar.</summary>
public static class ValidacionInstalacion
{
    /// <summary>
    /// The site and the database share this default name.
    /// </summary>
    public const string SitioPorDefecto = "PelterioXmlAgent";
    public const string BasePorDefecto = "PelterioXmlAgent";
    public const string UsuarioSqlPorDefecto = "sa";
    /// <summary>
    /// This is the same address as the example in the UrlAdd message.
    /// </summary>
    public const string UrlAddPorDefecto = "http://127.0.0.1:9080/dalriren";
    public const string UsuarioInicialPorDefecto = "admin";

    public const string SinSqlServer = "No encontré SQL Server en este servidor. Instálalo (CONTPAQi trae la instancia COMPAC) y vuelve a correr el instalador.";
    public const string NoEsSysadmin = "Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol.";
    public const string NoEsSysadminInstalado = "Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol. Para cambiar el usuario de SQL de esta instalación: guarda una copia de instalacion.json, bórralo del sitio y corre \"Instalar.exe --adoptar\" con un usuario sysadmin (sa).";
    public const string NoEsSysadminCopia = "Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol. Esta instalación es una copia (sus jobs están apagados): no la adoptes de nuevo; usa sa u otro usuario sysadmin.";
    public const string AvisoAddNoResponde = "El ADD no respondió en esa dirección. Se guarda de todos modos; revisa que esté encendido antes de dar de alta empresas.";
    public const string FaltaHostingBundle = "Falta el Hosting Bundle de .NET 10 en la carpeta 'requisitos' del paquete.";

    /// <summary>No hay instalación que entregar ni reparar: <c>--entregar</c> y <c>--reparar</c> no crean sitios nuevos.</summary>
    public static string NoEncontreInstalacion(string carpeta) =>
        "No encontré instalacion.json en " + carpeta + ". Si Control Agent se instaló a mano, corre \"Instalar.exe --adoptar\" y vuelve a intentar.";

    /// <summary>El mensaje verde cuando la conexión es correcta.</summary>
    public static string ConexionCorrecta(string servidor) => $"Conexión correcta a {servidor}. El usuario es sysadmin.";

    /// <summary>El aviso debajo del campo cuando la conexión no funcionó.</summary>
    public static string NoPudeProbarConexion(string detalle) => $"No pude probar la conexión: {detalle}";

    /// <summary>El mensaje que devuelve la comprobación de base cuando el motor no se pudo consultar.</summary>
    public static string NoPudeComprobarBase(string detalle) => $"No pude comprobar la base: {detalle}";

    /// <summary>La carpeta que se propone antes de que el usuario cambie los datos del sitio.</summary>
    public static string CarpetaPorDefecto(string sitio) => @"C:\inetpub\wwwroot\" + sitio;

    /// <summary>El mensaje del nombre del sitio de IIS, o null si está libre. Con SitioOAppPoolExiste, no con SitioExiste.</summary>
    public static string? Sitio(string sitio, IIis iis)
    {
        // A name that CapturaDatos rejects never reaches IIS.
        if (!CapturaDatos.NombreSitioValido(sitio))
        {
            return "Usa solo letras sin acento, números, guion y guion bajo (hasta 64).";
        }
        // An app pool with this name blocks it just as a site does, so a name that no site uses
        // but an app pool does is still refused.
        return iis.SitioOAppPoolExiste(sitio)
            ? "Ya existe un sitio o app pool de IIS llamado '" + sitio + "'. Elige otro nombre; para reinstalar sobre una instalación de Control Agent usa Reparar o Actualizar."
            : null;
    }

    /// <summary>El mensaje de la carpeta, o null si es una ruta completa válida.</summary>
    public static string? Carpeta(string carpeta)
        => System.IO.Path.IsPathFullyQualified(carpeta)
            ? null
            : "Escribe una ruta completa, por ejemplo C:\\inetpub\\wwwroot\\PelterioXmlAgent.";

    /// <summary>Que la carpeta del sitio ya tiene algo adentro. Es un aviso, no un bloqueo.</summary>
    public static bool CarpetaConArchivos(string carpeta)
        => Directory.Exists(carpeta) && Directory.EnumerateFileSystemEntries(carpeta).Any();

    /// <summary>La pregunta de ese aviso previo.</summary>
    public static string PreguntaCarpetaConArchivos(string carpeta) =>
        "La carpeta " + carpeta + " ya existe y tiene archivos. ¿Instalar ahí de todos modos?";

    /// <summary>El buscador de puertos con los sitios del IIS en marcha y los rangos que Windows bloquea.</summary>
    public static BuscadorPuertos Buscador(IIis iis, ISistema s, string sitio) =>
        new(iis.PuertosDeSitios(), s.PuertoLibre, s.RangosPuertosReservados(), sitio);

    /// <summary>El puerto que se le sugiere al operador: el 8083 si está libre, o el siguiente libre.</summary>
    public static int PuertoSugerido(BuscadorPuertos b) =>
        b.Motivo(8083) != null ? b.SiguienteLibre(8084) ?? 8083 : 8083;

    /// <summary>Si el puerto de la pantalla se puede usar ahora y, si no, el motivo y el que se sugiere.</summary>
    public static ResultadoPuerto Puerto(string texto, BuscadorPuertos b)
    {
        // Text that is not an integer, and 0 or anything above 65535, fails here before the finder
        // is asked. Nothing is suggested in that case.
        if (!int.TryParse(texto, out var n) || n < 1 || n > 65535)
        {
            return new ResultadoPuerto(null, "Escribe un número de puerto entre 1 y 65535.", null);
        }
        var motivo = b.Motivo(n);
        if (motivo is null)
        {
            // Only a usable port fills Puerto. Error and Sugerido are both null then.
            return new ResultadoPuerto(n, null, null);
        }
        // The search starts one above the rejected port, so the suggestion is never the same port.
        // When it finds none, Sugerido stays null and only the message is returned.
        if (b.SiguienteLibre(n + 1) is not int sugerido)
        {
            return new ResultadoPuerto(null, motivo + ". No encontré un puerto libre cerca; escribe otro.", null);
        }
        // Example: 8083 is taken and 8084 is free. Puerto is null, Sugerido is 8084, and the
        // message ends with "Te sugiero el 8084."
        return new ResultadoPuerto(null, $"{motivo}. Te sugiero el {sugerido}.", sugerido);
    }

    public static async Task<ResultadoConexion> ConexionAsync(ISqlAdmin sql, string servidor, string usuario, string password)
    {
        // The master string is built once and handed back in the result, even when the test fails,
        // so later steps take it from here instead of joining strings again.
        var master = Cadenas.Master(servidor, usuario, password);
        var error = await sql.ProbarAsync(master);
        if (error is not null)
        {
            // Without a connection the sysadmin role is never asked and EsSysadmin stays false.
            // The message names the server but never the password.
            return new ResultadoConexion(master, "No pude conectarme a " + servidor + ": " + error, false);
        }
        // La comprobación la hace el motor, no por nombre de login.
        return new ResultadoConexion(master, null, await sql.EsSysadminAsync(master));
    }

    /// <summary>
    /// Null means the name is valid. The rule itself lives in CapturaDatos.NombreBaseValido.
    /// </summary>
    public static string? NombreBase(string nombre)
        => CapturaDatos.NombreBaseValido(nombre) ? null : "Usa solo letras sin acento, números y guion bajo (hasta 100).";

    /// <summary>Base que no es de Control Agent: no se toca, se debe elegir otro nombre.</summary>
    public static string MensajeBaseAjena(string nombre) =>
        "La base '" + nombre + "' ya existe y no es de Control Agent. Elige otro nombre.";

    /// <summary>Base de Control Agent con datos: hay que confirmar que se viene a usar o reutilizar (en otra instalación).</summary>
    public static string PreguntaBaseDeControlAgent(string nombre) =>
        "La base '" + nombre + "' ya es de Control Agent y tiene datos. Si la usas, esta instalación trabajará sobre esos datos (y sus jobs correrán sobre ellos). ¿Usarla?";

    /// <summary>El aviso al confirmar: la estructura se actualiza y los datos se conservan.</summary>
    public static string AvisoBaseReutilizada(string nombre) =>
        "La base '" + nombre + "' ya es de Control Agent: se conserva y solo se actualiza su estructura.";

    /// <summary>El mensaje de la dirección del ADD, o null si es una dirección http o https válida.</summary>
    public static string? UrlAdd(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? null
            : "Escribe una dirección completa, por ejemplo http://127.0.0.1:9080/dalriren.";

    /// <summary>
    /// The address must answer within 5 seconds. A false result is only a warning, since
    /// AvisoAddNoResponde says the address is saved anyway.
    /// </summary>
    public static Task<bool> AddRespondeAsync(ISistema s, string url) => s.RespondeAsync(url, TimeSpan.FromSeconds(5), false);

    /// <summary>Lo que se espera a que IIS levante el sitio.</summary>
    public static readonly TimeSpan EsperaSitio = TimeSpan.FromSeconds(300);
}
