/*
 * Runs the console installer and gathers the data for a new installation. EjecutarAsync checks for
 * administrator rights and looks for an existing installation by its instalacion.json. If there is
 * none it runs a new installation; if there is one it offers update, repair, reset of the initial
 * user or master key correction. CapturaDatos asks for each value in a loop that repeats until its
 * validator accepts it. It records in LlaveCapturada the original key of a reused database.
 * BuscadorPuertos decides whether a port is usable by checking IIS sites, Windows reserved ranges
 * and a probe.
 */
using System.Text.RegularExpressions;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

// El instalador (Instalar.exe). Si Control Agent ya está instalado, el asistente ofrece actualizarlo, repararlo,
// restablecer el usuario inicial o corregir la llave maestra; si no, hace una instalación nueva.
public sealed class Asistente
{
   /// <summary>
   /// Only stores the collaborators; carpetaPorDefecto is read only by BuscarInstalacion to look
   /// for an existing installation before asking for another folder.
   /// </summary>
   public Asistente(IConsola consola, ISistema sistema, IIis iis, ISqlAdmin sql, RutasPaquete paquete,
      ServicioActualizacion actualizador, RegistroAplicacion registro, string carpetaPorDefecto = @"C:\inetpub\wwwroot\PelterioXmlAgent")
   {
      _c = consola;
      _s = sistema;
      _iis = iis;
      _sql = sql;
      _paquete = paquete;
      _actualizador = actualizador;
      _registro = registro;
      _carpetaPorDefecto = carpetaPorDefecto;
   }

   // Codigo de salida: 0 si termino, 1 si fallo. La cancelacion no cuenta como fallo.
   public async Task<int> EjecutarAsync()
   {
      _c.Escribir($"Control Agent {_paquete.VersionTexto} — instalador");
      // The rights check comes before any search or prompt, so a non-administrator run exits with
      // code 1 having touched nothing.
      if (!_s.EsAdministrador())
      {
         _c.Error("Corre el instalador como Administrador (clic derecho → Ejecutar como administrador).");
         return 1;
      }

      try
      {
         // A null result means no installation was found and the user did not point to one, so a
         // new installation is the only path.
         string? instalada = BuscarInstalacion();
         if (instalada is null)
         {
            await new InstalacionNueva(_c, _s, _iis, _sql, _paquete, _actualizador, _registro).EjecutarAsync();
            return 0;
         }

         // Elegir returns the index of the chosen text, so the cases below follow the list order;
         // "Salir" is index 4, matches no case and falls through to exit code 0.
         int opcion = _c.Elegir($"Control Agent ya está instalado en {instalada}. ¿Qué quieres hacer?",
            ["Actualizar a esta versión", "Reparar (repetir la instalación con los datos guardados)",
             "Restablecer la contraseña del usuario inicial",
             "Corregir la llave maestra (después de restaurar la base)", "Salir"]);
         switch (opcion)
         {
            case 0: await new Actualizacion(_c, _s, _iis, _sql, _paquete, _actualizador, _registro).EjecutarAsync(instalada); break;
            case 1: await new InstalacionNueva(_c, _s, _iis, _sql, _paquete, _actualizador, _registro).RepararAsync(instalada); break;
            case 2: await new Restablecimiento(_c, _s, _sql).EjecutarAsync(instalada); break;
            case 3: await CorregirLlaveAsync(instalada); break;
         }

         return 0;
      }
      catch (InstalacionCancelada c)
      {
         _c.Escribir(c.Message);   // no se cambió nada
         return 0;
      }
      catch (Exception e) when (e is ErrorInstalacion or InvalidDataException)
      {
         // Only ErrorInstalacion and InvalidDataException become exit code 1 with their message;
         // any other exception type is not caught here and leaves EjecutarAsync.
         _c.Error(e.Message);
         return 1;
      }
   }

   private async Task CorregirLlaveAsync(string carpeta)
   {
      // Primero se prepara la corrección y se pide la llave original; solo después se cambian cosas.
      var ejecucion = new EjecucionCorreccionLlave(_s, _iis, _sql, _actualizador);
      // PrepararAsync runs before the key is requested, so if it throws, the user is never asked
      // for anything and nothing has changed yet.
      PlanCorreccionLlave plan = await ejecucion.PrepararAsync(carpeta);
      // An empty answer throws InstalacionCancelada, which EjecutarAsync prints and turns into
      // exit code 0.
      string llaveOriginal = PedirLlaveOriginal() ?? throw new InstalacionCancelada("Corrección cancelada; no se cambió nada.");
      // The ordinal comparison against the machine variable tells whether the correction will
      // really replace the stored key; an identical key means no change.
      bool cambiaraLlave = !string.Equals(_s.LeerVariableMaquina("DESCARGAXML_MASTER_KEY"), llaveOriginal, StringComparison.Ordinal);
      bool iisEncendido = _s.IisActivo();
      // A restart is only relevant when the key changes and IIS is already running, because only
      // then would the running site keep the old value.
      bool hayQueReiniciar = cambiaraLlave && iisEncendido;
      // When no restart is needed, the short-circuit passes true without calling Confirmar, so the
      // question only appears in that one case. For example, a different key with IIS on asks and
      // defaults to yes, while the same key never asks.
      ReinicioIis reinicio = EjecucionInstalacion.DecidirReinicio(cambiaraLlave, iisEncendido,
         !hayQueReiniciar || _c.Confirmar("IIS ya estaba encendido: para que Control Agent vea la llave maestra hay que reiniciar " +
            "los servicios de IIS, lo que detiene unos segundos los otros sitios de este servidor. ¿Hacerlo ahora?", true));

      ResultadoCorreccionLlave resultado = await ejecucion.EjecutarAsync(plan, llaveOriginal, reinicio, new ProgresoConsola(_c));
      foreach (string texto in EjecucionCorreccionLlave.TextosResultado(resultado))
      {
         _c.Escribir(texto);
      }

      _c.Escribir("Control Agent quedó con la llave maestra corregida.");
   }

   private string? PedirLlaveOriginal()
   {
      while (true)
      {
         // The input is trimmed first, so an answer made only of spaces counts as empty and
         // cancels.
         string llave = _c.PreguntarSecreto("Llave maestra original (vacío para cancelar)").Trim();
         if (llave.Length == 0)
         {
            return null;
         }

         if (VerificadorLlave.EsLlaveValida(llave))
         {
            return llave;
         }

         // The loop ends only on a valid key or an empty answer, so an invalid key repeats the
         // prompt instead of failing.
         _c.Error("La llave maestra son 44 caracteres en base64; revisa que la copiaste completa.");
      }
   }

   private string? BuscarInstalacion()
   {
      // Se busca primero instalacion.json en la ruta por omisión; si no está, se pregunta por otra carpeta.
      if (File.Exists(Path.Combine(_carpetaPorDefecto, "instalacion.json")))
      {
         return _carpetaPorDefecto;
      }

      // The default answer is no, so pressing Enter leads to a new installation.
      if (!_c.Confirmar("¿Control Agent ya está instalado en otra carpeta?", porDefecto: false))
      {
         return null;
      }

      string carpeta = _c.Preguntar("Carpeta donde está instalado");
      // A folder typed by the user but lacking instalacion.json throws, which ends the run with
      // code 1 rather than starting a new installation there.
      if (!File.Exists(Path.Combine(carpeta, "instalacion.json")))
      {
         throw new ErrorInstalacion(ValidacionInstalacion.NoEncontreInstalacion(carpeta));
      }

      return carpeta;
   }

   private readonly IConsola _c;
   private readonly ISistema _s;
   private readonly IIis _iis;
   private readonly ISqlAdmin _sql;
   private readonly RutasPaquete _paquete;
   private readonly ServicioActualizacion _actualizador;
   private readonly RegistroAplicacion _registro;
   private readonly string _carpetaPorDefecto;
}

// Busca un puerto libre para el sitio, probando hasta 100 puertos seguidos desde el sugerido. Los puertos que
// Windows tiene reservados se revisan por rango.
public sealed class BuscadorPuertos(IReadOnlyDictionary<int, string> sitios, Func<int, bool> libre,
   IReadOnlyList<(int Inicio, int Fin)> reservados, string sitioPropio)
{
   private const int MaximoPuerto = 65535;
   private const int Intentos = 100;

   // Por qué no sirve el puerto: otro sitio lo usa, Windows lo tiene reservado o otro programa está escuchando en
   // él. El propio puerto del sitio cuenta como libre.
   public string? Motivo(int puerto)
   {
      // The site name comparison ignores case, so the site's own binding never counts as taken by
      // another site.
      if (sitios.TryGetValue(puerto, out string? sitioUsa) && !sitioUsa.Equals(sitioPropio, StringComparison.OrdinalIgnoreCase))
      {
         return $"El puerto {puerto} ya lo usa el sitio de IIS '{sitioUsa}'";
      }

      // Both ends of each reserved range are included, so a port equal to Inicio or Fin is
      // rejected.
      foreach ((int inicio, int fin) in reservados)
      {
         if (puerto >= inicio && puerto <= fin)
         {
            return $"Windows tiene reservado el puerto {puerto} (rango {inicio}-{fin})";
         }
      }

      // The probe is skipped for a port bound to the site itself, because that site may be the
      // program listening on it. Other ports go through libre. For example, if sitios[8080] is the
      // own site, 8080 passes unless it is reserved.
      if (!(sitios.TryGetValue(puerto, out string? sitioUsaIgual) && sitioUsaIgual.Equals(sitioPropio, StringComparison.OrdinalIgnoreCase)) && !libre(puerto))
      {
         return $"Otro programa ya usa el puerto {puerto}";
      }

      return null;
   }

   public int? SiguienteLibre(int desde)
   {
      // The search covers at most 100 ports and never goes past 65535. Starting at 8080 it tries
      // 8080 through 8179; starting at 65500 it tries only 65500 through 65535. It returns null if
      // every one has a reason.
      var limite = Math.Min(desde + Intentos - 1, MaximoPuerto);
      for (int puerto = desde; puerto <= limite; puerto++)
      {
         if (Motivo(puerto) is null)
         {
            return puerto;
         }
      }

      return null;
   }
}

// Captura de datos del asistente de instalación: pregunta por el servidor y la base de SQL Server, el sitio y su
// carpeta en IIS, y el puerto, que el asistente busca solo. Aquí no hay nada de Windows ni de IIS que no venga
// detrás de ISistema, ISqlAdmin o IIis, para poder probarlo con dobles.
public sealed class CapturaDatos(IConsola consola, ISistema sistema, IIis iis, ISqlAdmin sql)
{
   private readonly IConsola _c = consola;
   private readonly ISistema _s = sistema;
   private readonly IIis _iis = iis;
   private readonly ISqlAdmin _sql = sql;

   public static bool NombreBaseValido(string nombre) => PatronBase.IsMatch(nombre);

   public static bool NombreSitioValido(string nombre) => PatronSitio.IsMatch(nombre);

   /// <summary>
   /// Set only by PedirBaseAsync. It stays null when the database is not a reused one, when no
   /// original key is asked for, or when the user chooses to continue with a new key.
   /// </summary>
   public string? LlaveCapturada { get; private set; }

   public async Task<DatosInstalacion> CapturarAsync()
   {
      // With no local instances there is nothing to offer in the menu, so capture stops with an
      // error before any question.
      IReadOnlyList<string> instancias = _s.InstanciasSqlLocales();
      if (instancias.Count == 0)
      {
         throw new ErrorInstalacion("No encontré SQL Server en este servidor. Instálalo (CONTPAQi trae la instancia COMPAC) y vuelve a correr el instalador.");
      }

      (string servidor, string usuarioSql, string passwordSql, string master) = await PedirConexionAsync(instancias);
      // The connection is asked for first because the database check needs its master connection
      // and credentials.
      string nombreBase = await PedirBaseAsync(master, servidor, usuarioSql, passwordSql);
      string sitio = PedirSitio();
      string carpeta = PedirCarpeta(sitio);
      // The port is asked for after the site, because the port finder treats the site's own port
      // as free.
      int puerto = PedirPuerto(sitio);
      string direccionAcceso = PedirDireccionAcceso();
      string url = await PedirUrlAddAsync();
      (string usuarioInicial, string passwordInicial) = PedirUsuarioInicial(_c);
      return new DatosInstalacion(servidor, usuarioSql, passwordSql, nombreBase, sitio, carpeta, puerto, url,
         usuarioInicial, passwordInicial, direccionAcceso);
   }

   // La dirección del acceso directo a Control Agent. Se propone la primera IPv4 activa de este equipo.
   private string PedirDireccionAcceso()
   {
      // When no active IPv4 address exists, the proposal is an empty string and the user must type
      // one.
      var propuesta = AccesoDirecto.PorOmision(_s.DireccionesIpv4Activas()) ?? "";
      while (true)
      {
         string direccion = _c.Preguntar("Dirección IP para el acceso directo de Control Agent", propuesta).Trim();
         if (AccesoDirecto.EsIpv4(direccion))
         {
            return direccion;
         }

         _c.Error("Escribe una dirección IPv4, como 192.168.1.20.");
      }
   }

   /// <summary>
   /// Database names allow letters, digits and underscore, 1 to 100 characters; site names also
   /// allow a hyphen and are limited to 64 characters.
   /// </summary>
   private static readonly Regex PatronBase = new("^[A-Za-z0-9_]{1,100}$", RegexOptions.Compiled);
   private static readonly Regex PatronSitio = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

   private string PedirSitio()
   {
      while (true)
      {
         string sitio = _c.Preguntar("Nombre del sitio de IIS", "PelterioXmlAgent");
         string? motivo = ValidacionInstalacion.Sitio(sitio, _iis);
         if (motivo is null)
         {
            return sitio;
         }

         _c.Error(motivo);
      }
   }

   private string PedirCarpeta(string sitio)
   {
      while (true)
      {
         // The proposed folder is derived from the site name that was just accepted.
         string carpeta = _c.Preguntar("Carpeta de instalación", ValidacionInstalacion.CarpetaPorDefecto(sitio));
         string? motivo = ValidacionInstalacion.Carpeta(carpeta);
         if (motivo is not null)
         {
            _c.Error(motivo);
         }
         else if (!ValidacionInstalacion.CarpetaConArchivos(carpeta) ||
            _c.Confirmar(ValidacionInstalacion.PreguntaCarpetaConArchivos(carpeta), porDefecto: false))
         {
            return carpeta;
         }
      }
   }

   // El usuario y la contraseña de la primera cuenta de Control Agent. La captura se repite hasta que las reglas de
   // ServicioUsuarios acepten el valor.
   public static (string Usuario, string Password) PedirUsuarioInicial(IConsola consola)
   {
      string usuario;
      while (true)
      {
         // The user name is trimmed, but the password below is not, so spaces in it are kept.
         usuario = consola.Preguntar("Usuario inicial de Control Agent", "admin").Trim();
         string? motivoUsuario = ServicioUsuarios.ValidarNombre(usuario);
         if (motivoUsuario is null) break;
         consola.Error(motivoUsuario);
      }

      while (true)
      {
         string password = consola.PreguntarSecreto("Contraseña del usuario inicial");
         string confirmacion = consola.PreguntarSecreto("Confírmala");
         string? motivoPassword = ServicioUsuarios.ValidarPassword(password, confirmacion);
         if (motivoPassword is null)
         {
            return (usuario, password);
         }

         consola.Error(motivoPassword);
      }
   }

   private async Task<(string Servidor, string Usuario, string Password, string Master)> PedirConexionAsync(IReadOnlyList<string> instancias)
   {
      while (true)
      {
         // The manual-entry option is appended last, so an index equal to instancias.Count means
         // the user wants to type the instance name.
         var menu = instancias.Append("Otra (escribirla)").ToList();
         int indice = _c.Elegir("Instancia de SQL Server", menu);
         string servidor = indice < instancias.Count ? instancias[indice] : _c.Preguntar("Nombre de la instancia de SQL Server");
         string usuario = _c.Preguntar("Usuario de SQL Server", "sa");
         string password = _c.PreguntarSecreto($"Contraseña de '{usuario}'");
         // Three outcomes follow: a connection error, a sysadmin login that ends the loop, or a
         // non-sysadmin login that is rejected and asked for again.
         ResultadoConexion resultado = await ValidacionInstalacion.ConexionAsync(_sql, servidor, usuario, password);
         if (resultado.Error is not null)
         {
            _c.Error(resultado.Error);
         }
         else if (resultado.EsSysadmin)
         {
            return (servidor, usuario, password, resultado.Master);
         }
         else
         {
            _c.Error("Ese usuario de SQL Server no es sysadmin. Control Agent 2.0 lo necesita para respaldar y, si una actualización falla, restaurar la base. Usa sa u otro usuario con ese rol.");
         }
      }
   }

   private async Task<string> PedirBaseAsync(string master, string servidor, string usuario, string password)
   {
      while (true)
      {
         string nombre = _c.Preguntar("Nombre de la base de Control Agent", "PelterioXmlAgent");
         string? motivo = ValidacionInstalacion.NombreBase(nombre);
         if (motivo is not null)
         {
            _c.Error(motivo);
            continue;
         }

         // Cleared on every attempt, so a key captured for a previously rejected database name
         // cannot carry over.
         LlaveCapturada = null;
         // A database in the Ajena state is refused. Any state other than DeXmlAgent is accepted
         // as is, and a DeXmlAgent database needs explicit confirmation before it is reused.
         EstadoBase estado = await _sql.EstadoBaseAsync(master, nombre);
         if (estado == EstadoBase.Ajena)
         {
            _c.Error(ValidacionInstalacion.MensajeBaseAjena(nombre));
            continue;
         }

         if (estado != EstadoBase.DeXmlAgent)
         {
            return nombre;
         }

         if (!_c.Confirmar(ValidacionInstalacion.PreguntaBaseDeControlAgent(nombre), porDefecto: false))
         {
            continue;
         }

         // Base reutilizada: se avisa y, si tiene datos cifrados con otra llave, se pide la llave original.
         _c.Aviso(ValidacionInstalacion.AvisoBaseReutilizada(nombre));
         IReadOnlyList<SecretoBase> secretos;
         try
         {
            // The secrets are read through a connection to the chosen database itself; if that
            // read fails, the user is asked for the database name again.
            secretos = await _sql.LeerSecretosAsync(Cadenas.Base(servidor, usuario, password, nombre));
         }
         catch (Exception e)
         {
            _c.Error(ValidacionInstalacion.NoPudeComprobarBase(e.Message));
            continue;
         }

         // The original key is only requested when LlaveMaestra decides the stored secrets need
         // it; otherwise LlaveCapturada stays null.
         if (LlaveMaestra.PideLlaveOriginal(secretos, _s))
         {
            LlaveCapturada = PedirLlaveOriginal(secretos);
         }

         return nombre;
      }
   }

   // La llave con la que se guardaron los secretos de esta base. Se prueba contra los cifrados de la base y no se
   // acepta hasta que abre alguno. Si no se escribe ninguna, se pregunta si seguir con una llave nueva: los datos
   // cifrados quedarían ilegibles.
   private string? PedirLlaveOriginal(IReadOnlyList<SecretoBase> secretos)
   {
      _c.Escribir($"Esta base ya tiene datos cifrados ({LlaveMaestra.DescribirDatos(secretos)}). Escribe la llave maestra que guardaste cuando instalaste Control Agent con esta base.");
      while (true)
      {
         string llave = _c.PreguntarSecreto("Llave maestra original (vacío para seguir con una nueva)").Trim();
         if (llave.Length == 0)
         {
            // The default is no, so an empty answer followed by Enter returns to the key prompt
            // rather than discarding the encrypted data.
            if (_c.Confirmar("Sin la llave original, los datos cifrados de esta base quedarán ilegibles: habrá que volver a cargar las e.firmas, la contraseña del correo y activar la licencia. ¿Seguir con una llave nueva?", porDefecto: false))
            {
               return null;
            }

            continue;
         }

         if (!VerificadorLlave.EsLlaveValida(llave))
         {
            _c.Error("La llave maestra son 44 caracteres en base64; revisa que la copiaste completa.");
            continue;
         }

         // The key is tested against every secret of the database. None opened means rejection;
         // some opened means acceptance with a warning. For example, 2 of 3 opened gives "La llave
         // abre 2 de 3".
         ClasificacionLlave clasificacion = VerificadorLlave.Clasificar(secretos, llave);
         if (clasificacion.Abiertos == 0)
         {
            _c.Error("Esa llave no abre los datos de esta base.");
            continue;
         }

         if (clasificacion.NoAbiertos.Count > 0)
         {
            _c.Aviso($"La llave abre {clasificacion.Abiertos} de {secretos.Count} datos cifrados; los demás quedan ilegibles.");
         }

         return llave;
      }
   }

   private int PedirPuerto(string sitio)
   {
      BuscadorPuertos buscador = ValidacionInstalacion.Buscador(_iis, _s, sitio);
      // The suggested port comes from the same finder used for validation, so the default shown is
      // one that currently passes the checks.
      int sugerido = ValidacionInstalacion.PuertoSugerido(buscador);
      while (true)
      {
         ResultadoPuerto respuesta = ValidacionInstalacion.Puerto(_c.Preguntar("Puerto", sugerido.ToString()), buscador);
         if (respuesta.Puerto is int puerto)
         {
            return puerto;
         }

         _c.Error(respuesta.Error!);
         // When validation proposes another port, it becomes the default of the next prompt, so
         // pressing Enter accepts it.
         if (respuesta.Sugerido is int siguiente)
         {
            sugerido = siguiente;
         }
      }
   }

   private async Task<string> PedirUrlAddAsync()
   {
      while (true)
      {
         string url = _c.Preguntar("Dirección del ADD", "http://127.0.0.1:9080/dalriren");
         string? motivo = ValidacionInstalacion.UrlAdd(url);
         if (motivo is not null)
         {
            _c.Error(motivo);
         }
         else
         {
            // Only a malformed URL is rejected; an ADD that does not respond just gives a warning,
            // and the URL is still saved.
            if (!await ValidacionInstalacion.AddRespondeAsync(_s, url))
            {
               _c.Aviso("El ADD no respondió en esa dirección. Se guarda de todos modos; revisa que esté encendido antes de dar de alta empresas.");
            }

            return url;
         }
      }
   }
}
