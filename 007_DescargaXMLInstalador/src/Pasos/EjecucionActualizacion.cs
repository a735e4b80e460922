using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

// Actualizar Control Agent sobre su instalación actual: primero respalda la base con el SQL que tenga
// instalacion.json (con el nombre `antes_<versión>`), después detiene el sitio, copia la versión nueva dejando
// instalacion.json, almacen y los temporales, sube la base y reinicia. Si algo falla, el mensaje dice cómo regresar
// a la versión anterior con el respaldo.
public sealed class EjecucionActualizacion(ISistema sistema, IIis iis, ISqlAdmin sql, RutasPaquete paquete, ServicioActualizacion actualizador,
   RegistroAplicacion registro)
{
   public string RutaRespaldos { get; set; } = CarpetaRespaldos.RutaPorDefecto;

   // Los certificados que se revisan después de actualizar.
   public UbicacionesCertificados Ubicaciones { get; set; } = UbicacionesCertificados.Defecto;

   // El aviso de la llave maestra que se muestra antes de pedirla.
   public Task<string?> AvisoLlaveOriginalAsync(string cadenaApp) => LlaveMaestra.AvisoSiNoAbreAsync(sql, sistema, cadenaApp);

   public PlanActualizacion Preparar(string carpeta, string? rutaManifiestoInstalado = null)
   {
      var config = ConfiguracionInstalacion.Leer(Path.Combine(carpeta, "instalacion.json"));
      ISecretProtector protector = LlaveMaestra.Existente(sistema);
      ConexionesSql conexiones;
      // Errors building the connections are rethrown as ErrorInstalacion so the wizard reports
      // them and exits with 1.
      try
      {
         conexiones = config.ArmarConexiones(protector);
      }
      catch (InvalidOperationException e)
      {
         throw new ErrorInstalacion(e.Message);
      }

      // La versión instalada se lee de la carpeta y del manifiesto instalado, con la de instalacion.json de respaldo.
      string? rutaManifiesto = rutaManifiestoInstalado ?? actualizador.RutaManifiestoInstalado;
      Version anterior = VersionInstalada.Leer(carpeta, rutaManifiesto, config.Version);
      // The last argument is true when the package is older than the installed version.
      return new PlanActualizacion(carpeta, config, conexiones, anterior, paquete.Version < anterior);
   }

   public async Task<ResultadoEjecucion> EjecutarAsync(PlanActualizacion plan, IProgress<AvanceInstalacion> p)
   {
      ConfiguracionInstalacion config = plan.Config;
      string carpeta = plan.Carpeta;
      string ruta = Path.Combine(carpeta, "instalacion.json");

      // Antes de tocar nada se asegura que el usuario de SQL Server tenga lo necesario para respaldar la base.
      await EjecucionInstalacion.AsegurarSysadminAsync(sql, Cadenas.MasterDesde(plan.Conexiones.AppDb), incluyeRespaldo: true,
         necesitaAdministradorLocal: config.ProcesarJobs == false);

      p.Report(AvanceInstalacion.Inicio(0));
      Requisitos.Asegurar(p, sistema, paquete);

      p.Report(AvanceInstalacion.Info("Respaldando la base…", 1));
      string rutaRespaldo;
      try
      {
         // If the backup fails, the run stops before the update service or the app pool is
         // stopped or any file is copied.
         rutaRespaldo = await sql.RespaldarAsync(Cadenas.MasterDesde(plan.Conexiones.AppDb), config.Sql.Base, "antes_" + paquete.VersionTexto);
      }
      catch (Exception e)
      {
         throw new ErrorInstalacion($"No pude respaldar la base; no se cambió nada. {e.Message}");
      }

      p.Report(AvanceInstalacion.Info($"Respaldo: {rutaRespaldo}"));

      // El servicio se detiene ya respaldada la base, así un respaldo fallido lo deja corriendo.
      actualizador.DetenerSiExiste(p, carpeta, config.ProcesarJobs);

      p.Report(AvanceInstalacion.Info("Deteniendo Control Agent…", 2));
      iis.DetenerAppPool(config.AppPool);
      // Trimming the separators keeps a trailing slash from putting the copy inside the folder.
      // For example, C:\inetpub\wwwroot\PelterioXmlAgent\ becomes
      // C:\inetpub\wwwroot\PelterioXmlAgent_anterior.
      string anterior = carpeta.TrimEnd('\\', '/') + "_anterior";
      try
      {
         CopiadorApp.RespaldarApp(carpeta, anterior);

         p.Report(AvanceInstalacion.Info("Copiando la versión nueva…", 3));
         CopiadorApp.Copiar(paquete.App, carpeta, CopiadorApp.Preservados);
         p.Report(AvanceInstalacion.Inicio(4));
         EjecucionInstalacion.InstalarNavegador(p, sistema, paquete, "IIS APPPOOL\\" + config.AppPool);

         p.Report(AvanceInstalacion.Info("Actualizando la base…", 5));
         await sql.MigrarAsync(plan.Conexiones.AppDb);

         // instalacion.json is updated only after the migration succeeds, so a failed update keeps
         // the old version recorded.
         config.Version = paquete.VersionTexto;
         config.DireccionAcceso ??= AccesoDirecto.PorOmision(sistema.DireccionesIpv4Activas());
         config.ActualizadoEl = DateTimeOffset.Now;
         config.Guardar(ruta);
      }
      catch (Exception e) when (e is not ErrorInstalacion)
      {
         throw new ErrorInstalacion($"La actualización falló: {e.Message}\n" +
            $"El sitio quedó detenido. Para regresar a la versión anterior: restaura {rutaRespaldo} y copia {anterior} sobre {carpeta}; " +
            $"luego inicia el app pool {config.AppPool}.");
      }

      // La carpeta de respaldos queda apartada de la aplicación; SQL Server, si es el de este equipo, escribe ahí
      // el .bak.
      await CarpetaRespaldos.PrepararAsync(sistema, sql, Cadenas.MasterDesde(plan.Conexiones.AppDb), config.AppPool, p, RutaRespaldos);

      p.Report(AvanceInstalacion.Inicio(6));
      // The app pool is started before the site that uses it.
      iis.IniciarAppPool(config.AppPool);
      iis.IniciarSitio(config.Sitio);
      string url = EjecucionInstalacion.PrepararAcceso(p, sistema, config.Puerto, config.DireccionAcceso);
      // A site that does not respond only produces a warning. The result still returns, with
      // respondio set to false.
      bool respondio = await sistema.RespondeAsync($"http://localhost:{config.Puerto}/Login", ValidacionInstalacion.EsperaSitio, true);
      if (respondio)
      {
         p.Report(AvanceInstalacion.Info($"Listo: Control Agent {paquete.VersionTexto} está funcionando."));
      }
      else
      {
         p.Report(AvanceInstalacion.Aviso($"Control Agent no respondió en http://localhost:{config.Puerto}/Login. Para regresar: restaura {rutaRespaldo} y copia {anterior} sobre {carpeta}."));
      }

      p.Report(AvanceInstalacion.Inicio(7));
      actualizador.InstalarOAvisar(carpeta, config, p, true);

      p.Report(AvanceInstalacion.Inicio(8));
      new HerramientaCertificados(sistema, paquete, Ubicaciones).InstalarOAvisar(carpeta, config.ProcesarJobs, actualizador, p);

      // Al final se registra la entrada de Programas y características con la versión nueva.
      registro.RegistrarOAvisar(carpeta, config.Sitio, paquete.VersionTexto, p);

      return new ResultadoEjecucion(url, respondio, rutaRespaldo, anterior);
   }
}
