using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Instalador.Pasos;

// Instalar Control Agent desde cero, o repetir la instalación con los datos guardados (Reparar): requisitos,
// archivos, sitio de IIS, navegador, firewall, base, usuario inicial, arranque, servicio de actualización y
// certificados. Sin consola: la consola y la ventana capturan, esto ejecuta.
public sealed class EjecucionInstalacion(ISistema sistema, IIis iis, ISqlAdmin sql, RutasPaquete paquete, ServicioActualizacion actualizador,
   RegistroAplicacion registro)
{
   public string RutaRespaldos { get; set; } = CarpetaRespaldos.RutaPorDefecto;

   public UbicacionesCertificados Ubicaciones { get; set; } = UbicacionesCertificados.Defecto;

   /// <summary>
   /// Sin llave nueva no hace falta reiniciar IIS. Con llave nueva se reinicia si IIS no estaba activo (no hay
   /// otros sitios que detener) o si el usuario lo aceptó.
   /// </summary>
   public static ReinicioIis DecidirReinicio(bool llaveNueva, bool iisActivo, bool confirmado) =>
      !llaveNueva ? ReinicioIis.NoHaceFalta
      : !iisActivo || confirmado ? ReinicioIis.Reiniciar : ReinicioIis.NoReiniciar;

   /// <summary>El usuario de SQL Server tiene que ser sysadmin para respaldar y restaurar la base.</summary>
   public static async Task AsegurarSysadminAsync(ISqlAdmin sql, string cadenaMaster, bool incluyeRespaldo, bool necesitaAdministradorLocal)
   {
      if (await sql.EsSysadminAsync(cadenaMaster))
         return;
      throw new ErrorInstalacion(necesitaAdministradorLocal ? ValidacionInstalacion.NoEsSysadminCopia
         : incluyeRespaldo ? ValidacionInstalacion.NoEsSysadminInstalado
         : ValidacionInstalacion.NoEsSysadmin);
   }

   /// <summary>Copia el navegador del portal SAT del paquete y deja que el app pool lo ejecute.</summary>
   public static void InstalarNavegador(IProgress<AvanceInstalacion> p, ISistema sistema, RutasPaquete paquete, string identidad)
   {
      if (paquete.Navegador is not { } origen)
      {
         p.Report(AvanceInstalacion.Aviso("Este paquete no trae el navegador del portal SAT."));
         return;
      }

      var destino = InstalacionNueva.CarpetaNavegadorDestino;
      p.Report(AvanceInstalacion.Info("Copiando el navegador del portal SAT…"));
      // Un navegador abierto tiene sus archivos tomados.
      if (sistema.TerminarProcesosEnCarpeta(destino) > 0)
         throw new ErrorInstalacion($"El navegador del portal SAT sigue abierto en {destino}; ciérralo y vuelve a intentar.");
      sistema.CopiarCarpeta(origen, destino);
      sistema.DarLecturaEjecucion(destino, identidad);
   }

   /// <summary>Deja el icono y el acceso directo del escritorio; devuelve la dirección con la que se entra.</summary>
   public static string PrepararAcceso(IProgress<AvanceInstalacion> p, ISistema sistema, int puerto, string? direccion)
   {
      var ip = direccion ?? AccesoDirecto.PorOmision(sistema.DireccionesIpv4Activas());
      if (ip is null)
      {
         p.Report(AvanceInstalacion.Aviso("No encontré una dirección IPv4 de este servidor; no creé el acceso directo."));
         return $"http://localhost:{puerto}/";
      }

      sistema.CopiarIcono(AccesoDirecto.RutaIcono);
      sistema.CrearAccesoDirecto(AccesoDirecto.NombreArchivo, AccesoDirecto.Contenido(ip, puerto));
      var url = AccesoDirecto.Url(ip, puerto);
      p.Report(AvanceInstalacion.Info($"Acceso directo «{AccesoDirecto.NombreAcceso}» en el escritorio: {url}"));
      return url;
   }

   public Task<string?> AvisoLlaveOriginalAsync(string cadenaApp) => LlaveMaestra.AvisoSiNoAbreAsync(sql, sistema, cadenaApp);

   /// <summary>Instalación nueva con lo capturado; la contraseña de SQL se guarda cifrada con <paramref name="protector"/>.</summary>
   public Task<ResultadoEjecucion> InstalarAsync(DatosInstalacion d, ISecretProtector protector, ReinicioIis? reinicio, IProgress<AvanceInstalacion> p)
   {
      var config = new ConfiguracionInstalacion
      {
         Version = paquete.VersionTexto,
         Sitio = d.Sitio,
         AppPool = d.AppPool,
         Puerto = d.Puerto,
         InstaladoEl = DateTimeOffset.Now,
         Sql = new SqlInstalacion
         {
            Servidor = d.Servidor,
            Base = d.Base,
            Usuario = d.UsuarioSql,
            PasswordCifrado = protector.Protect(d.PasswordSql),
         },
         Dalriren = new DalrirenInstalacion { BaseUrl = d.UrlAdd },
         DireccionAcceso = d.DireccionAcceso,
      };
      return EjecutarAsync(d.Carpeta, config, Cadenas.Base(d.Servidor, d.UsuarioSql, d.PasswordSql, d.Base),
         new UsuarioInicial(d.UsuarioInicial, d.PasswordInicial), reinicio, p);
   }

   /// <summary>Lee la instalación guardada con la llave del servidor y averigua si le falta el usuario inicial.</summary>
   public async Task<PlanReparacion> PrepararReparacionAsync(string carpeta)
   {
      var config = ConfiguracionInstalacion.Leer(Path.Combine(carpeta, ConfiguracionInstalacion.NombreArchivo));
      var protector = LlaveMaestra.Existente(sistema);
      return new PlanReparacion(carpeta, config, protector, await FaltaUsuarioInicialAsync(config, protector));
   }

   public Task<ResultadoEjecucion> RepararAsync(PlanReparacion plan, UsuarioInicial? usuario, IProgress<AvanceInstalacion> p) =>
      AplicarAsync(plan.Carpeta, plan.Config, plan.Protector, usuario, p);

   /// <summary>True si la base no tiene usuario protegido, también si la base o sus tablas aún no existen.</summary>
   public async Task<bool> FaltaUsuarioInicialAsync(ConfiguracionInstalacion config, ISecretProtector protector)
   {
      var cadena = CadenaApp(config, protector);
      try
      {
         return await sql.UsuarioProtegidoAsync(cadena) is null;
      }
      catch (SqlException e) when (e.Number is 4060 or 208)
      {
         // 4060: la base no existe; 208: no tiene la tabla de usuarios. La instalación la crea.
         return true;
      }
   }

   /// <summary>Repite la instalación con la configuración guardada; el usuario inicial solo si hay que crearlo.</summary>
   public Task<ResultadoEjecucion> AplicarAsync(string carpeta, ConfiguracionInstalacion config, ISecretProtector protector,
      UsuarioInicial? usuario, IProgress<AvanceInstalacion> p)
   {
      var cadena = CadenaApp(config, protector);
      config.Version = paquete.VersionTexto;
      config.ActualizadoEl = DateTimeOffset.Now;
      config.DireccionAcceso ??= AccesoDirecto.PorOmision(sistema.DireccionesIpv4Activas());
      return EjecutarAsync(carpeta, config, cadena, usuario, null, p);
   }

   private static string CadenaApp(ConfiguracionInstalacion config, ISecretProtector protector)
   {
      try
      {
         return config.ArmarConexiones(protector).AppDb;
      }
      catch (InvalidOperationException e)
      {
         throw new ErrorInstalacion(e.Message);
      }
   }

   private async Task<ResultadoEjecucion> EjecutarAsync(string carpeta, ConfiguracionInstalacion config, string cadenaApp,
      UsuarioInicial? usuario, ReinicioIis? reinicio, IProgress<AvanceInstalacion> p)
   {
      var master = Cadenas.MasterDesde(cadenaApp);
      var identidad = "IIS APPPOOL\\" + config.AppPool;
      var rutaJson = Path.Combine(carpeta, ConfiguracionInstalacion.NombreArchivo);

      await AsegurarSysadminAsync(sql, master, incluyeRespaldo: false, necesitaAdministradorLocal: config.ProcesarJobs == false);

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Requisitos));
      Requisitos.Asegurar(p, sistema, paquete);

      p.Report(AvanceInstalacion.Info("Copiando Control Agent…", FasesEjecucion.Archivos));
      // Sobre un sitio que ya existe (Reparar), sus DLL están en uso mientras el app pool corre.
      if (iis.SitioOAppPoolExiste(config.AppPool))
         iis.DetenerAppPool(config.AppPool);
      actualizador.DetenerSiExiste(p, carpeta, config.ProcesarJobs);
      CopiadorApp.Copiar(paquete.App, carpeta, CopiadorApp.Preservados);
      CopiadorApp.CrearCarpetasDeDatos(carpeta);
      config.Guardar(rutaJson);
      sistema.ProtegerArchivo(rutaJson, identidad);

      p.Report(AvanceInstalacion.Info("Creando el sitio de IIS…", FasesEjecucion.Iis));
      iis.CrearOActualizarAppPool(config.AppPool);
      iis.CrearOActualizarSitio(config.Sitio, config.AppPool, carpeta, config.Puerto);
      // El sitio queda detenido hasta que la base esté lista.
      iis.DetenerAppPool(config.AppPool);
      sistema.DarLecturaEjecucion(carpeta, identidad);
      foreach (var datos in CopiadorApp.Preservados.Where(n => n != ConfiguracionInstalacion.NombreArchivo))
         sistema.DarModificar(Path.Combine(carpeta, datos), identidad);

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Navegador));
      InstalarNavegador(p, sistema, paquete, identidad);

      p.Report(AvanceInstalacion.Info($"Abriendo el puerto {config.Puerto} en el firewall de Windows…", FasesEjecucion.Firewall));
      sistema.AbrirPuertoFirewall(InstalacionNueva.NombreReglaFirewall(config.Puerto), config.Puerto);

      p.Report(AvanceInstalacion.Info("Preparando la base…", FasesEjecucion.Base));
      await sql.MigrarAsync(cadenaApp);
      await CarpetaRespaldos.PrepararAsync(sistema, sql, master, config.AppPool, p, RutaRespaldos);

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Usuario));
      if (usuario is null)
         p.Report(AvanceInstalacion.Info("El usuario inicial ya existe; no se crea otro."));
      else if (await sql.SembrarUsuarioInicialAsync(cadenaApp, usuario.Nombre, usuario.Password))
         p.Report(AvanceInstalacion.Info($"Usuario inicial '{usuario.Nombre}' creado."));
      else
         p.Report(AvanceInstalacion.Aviso($"La base ya tenía usuarios; no se creó '{usuario.Nombre}'. Entra con uno de los que ya tiene."));

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Arranque));
      if (reinicio == ReinicioIis.Reiniciar)
      {
         p.Report(AvanceInstalacion.Info("Reiniciando los servicios de IIS para que Control Agent vea la llave maestra…"));
         sistema.ReiniciarIis();
      }
      else if (reinicio == ReinicioIis.NoReiniciar)
         p.Report(AvanceInstalacion.Aviso("Sin reiniciar los servicios de IIS, Control Agent no arrancará hasta que reinicies IIS o el servidor."));

      iis.IniciarAppPool(config.AppPool);
      iis.IniciarSitio(config.Sitio);
      var url = PrepararAcceso(p, sistema, config.Puerto, config.DireccionAcceso);
      var respondio = await sistema.RespondeAsync($"http://localhost:{config.Puerto}/Login", ValidacionInstalacion.EsperaSitio, true);
      if (respondio)
         p.Report(AvanceInstalacion.Info($"Listo: Control Agent {paquete.VersionTexto} está funcionando en {url}"));
      else
         p.Report(AvanceInstalacion.Aviso($"Control Agent no respondió en http://localhost:{config.Puerto}/Login. Revisa el Visor de eventos (Aplicación)."));

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Actualizador));
      actualizador.InstalarOAvisar(carpeta, config, p, false);

      p.Report(AvanceInstalacion.Inicio(FasesEjecucion.Certificados));
      new HerramientaCertificados(sistema, paquete, Ubicaciones).InstalarOAvisar(carpeta, config.ProcesarJobs, actualizador, p);

      registro.RegistrarOAvisar(carpeta, config.Sitio, paquete.VersionTexto, p);
      return new ResultadoEjecucion(url, respondio);
   }
}
