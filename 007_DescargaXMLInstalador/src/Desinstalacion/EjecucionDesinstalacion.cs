using DescargaXML.Core.Instalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using Pelterio.Actualizaciones.Cliente.Equipo;
using IIis = DescargaXML.Instalador.Infraestructura.IIis;

namespace DescargaXML.Instalador.Desinstalacion;

/// <summary>
/// Rutas que no viven en la configuración de la instalación: donde están el
/// instalador, el actualizador, el navegador y los atajos. Se separan para que
/// la desinstalación se pruebe sin tocar el disco.
/// </summary>
public sealed record UbicacionesDesinstalacion(
    string CarpetaInstalador,
    string RaizActualizador,
    string CarpetaNavegador,
    string RutaIcono,
    string CarpetaCertificados)
{
    /// <summary>Las ubicaciones reales del equipo; las mismas que usa la instalación.</summary>
    public static readonly UbicacionesDesinstalacion Defecto = new(
        @"C:\Program Files\PelterioControlAgent\Instalador",
        @"C:\ProgramData\PelterioControlAgent\Actualizador",
        @"C:\ProgramData\XMLAgent\navegador",
        @"C:\ProgramData\PelterioControlAgent\control-agent.ico",
        UbicacionesCertificados.Defecto.Carpeta);
}

/// <summary>
/// Quita una instalación de Control Agent con el mismo cuidado con que se instala:
/// respalda lo que no tiene marcha atrás antes de tocar nada, y borra lo demás en
/// orden. Un paso que falla no detiene a los de abajo: cada paso es independiente y
/// el resultado dice qué quedó y qué no.
/// </summary>
public sealed class EjecucionDesinstalacion
{
    private const string Almacen = "almacen";
    private const string ArchivoConfig = "instalacion.json";

    private readonly ISistema _sistema;
    private readonly IIis _iis;
    private readonly ISqlAdmin _sql;
    private readonly IRegistroDesinstalacion _registro;
    private readonly UbicacionesDesinstalacion _ubicaciones;

    public EjecucionDesinstalacion(ISistema sistema, IIis iis, ISqlAdmin sql, IRegistroDesinstalacion registro, UbicacionesDesinstalacion ubicaciones)
    {
        _sistema = sistema;
        _iis = iis;
        _sql = sql;
        _registro = registro;
        _ubicaciones = ubicaciones;
        Reloj = () => DateTime.Now;
        RutaRespaldos = @"C:\ProgramData\PelterioControlAgent\Respaldos";
    }

    /// <summary>Fecha del respaldo; las pruebas fijan una.</summary>
    public Func<DateTime> Reloj { get; set; }

    /// <summary>Los respaldos de Control Agent. Solo se mencionan en el mensaje si la carpeta existe.</summary>
    public string RutaRespaldos { get; set; }

    /// <summary>
    /// Lee el IIS y junta en un solo plan lo que de él se desprende: la carpeta por la que el sitio
    /// corre, el app pool, el puerto, y —si esa carpeta tiene una configuración de esta aplicación— la
    /// base y la cadena de conexión de aquella instalación (su instalacion.json).
    /// </summary>
    public Task<PlanDesinstalacion> PrepararAsync(string sitio)
    {
        IReadOnlyDictionary<string, string> carpetas = _iis.CarpetasDeSitios();
        // The folder recorded in the registry wins over what IIS reports, so a site whose IIS
        // binding is already gone can still be found.
        string? carpeta = EntradaDesinstalacion.CarpetaSitioRegistrada(_registro, sitio) ?? carpetas.GetValueOrDefault(sitio);
        if (carpeta is null || !EsInstalacion(carpeta))
        {
            // Si Control Agent ya no estaba instalado, la entrada de Aplicaciones instaladas sobró:
            // ofrece quitarla, y no deja quitar nada más.
            if (!EntradaDesinstalacion.SitiosRegistrados(_registro).Contains(sitio, StringComparer.OrdinalIgnoreCase))
            {
                // A site that is neither a valid installation nor registered leaves no plan at
                // all.
                throw new ErrorInstalacion($"El sitio {sitio} no es una instalación de Control Agent; no se quitó nada.");
            }
            // There is no folder, database or connection here. Only the registry entry is left to
            // remove.
            return Task.FromResult(new PlanDesinstalacion(sitio, null, sitio, null, null, null, null, [], 0L));
        }

        // La configuración de la instalación: de su cadena de conexión sale la que sirve para borrar la base.
        ConfiguracionInstalacion? configuracion = null;
        string? cadenaMaster = null;
        string? configuracionRuta = carpeta is null ? null : Path.Combine(carpeta, ArchivoConfig);
        if (configuracionRuta is not null && File.Exists(configuracionRuta))
        {
            configuracion = ConfiguracionInstalacion.Leer(configuracionRuta);
            try
            {
                // If the master key or the stored connection cannot be used, the plan is still
                // built, but without a master connection string.
                cadenaMaster = Cadenas.MasterDesde(configuracion.ArmarConexiones(LlaveMaestra.Existente(_sistema)).AppDb);
            }
            catch (Exception)
            {
                cadenaMaster = null;
            }
        }

        ConfiguracionActualizador? actualizador = null;
        if (carpeta is not null)
        {
            ConfiguracionActualizador? lo = VersionInstalada.LeerActualizador(new RutasActualizador(_ubicaciones.RaizActualizador).ManifiestoInstalado);
            // The updater on this machine belongs to this installation only if its site folder
            // matches. Otherwise it is left alone.
            if (lo is not null && VersionInstalada.MismaCarpeta(lo.CarpetaSitio, carpeta))
            {
                actualizador = lo;
            }
        }

        // Other installations are the registered sites plus IIS sites whose folder holds the
        // config or the web DLL. This site is excluded and duplicates are removed, both
        // case-insensitively.
        IReadOnlyList<string> sitios = [.. EntradaDesinstalacion.SitiosRegistrados(_registro)
            .Concat(carpetas.Where(par => File.Exists(Path.Combine(par.Value, ArchivoConfig)) || File.Exists(Path.Combine(par.Value, "DescargaXML.Web.dll"))).Select(par => par.Key))
            .Where(s => !s.Equals(sitio, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase)];

        return Task.FromResult(new PlanDesinstalacion(
            sitio,
            carpeta,
            configuracion?.AppPool is { Length: > 0 } pool ? pool : sitio,
            configuracion?.Puerto ?? actualizador?.Puerto,
            configuracion?.Sql.Base,
            cadenaMaster,
            actualizador,
            sitios,
            carpeta is null ? 0 : _sistema.TamanoCarpeta(Path.Combine(carpeta, Almacen))));
    }

    /// <summary>Quita lo que hay que quitar. Un paso que falla lo dice y deja seguir a los demás.</summary>
    public async Task<ResultadoDesinstalacion> EjecutarAsync(PlanDesinstalacion plan, OpcionesDesinstalacion op, IProgress<AvanceInstalacion> p)
    {
        if (plan.SoloEntrada)
        {
            EntradaDesinstalacion.Quitar(_registro, plan.Sitio);
            p.Report(AvanceInstalacion.Info("Quité la entrada de Aplicaciones instaladas; Control Agent ya no estaba instalado."));
            return new ResultadoDesinstalacion([], [], true);
        }

        string carpeta = plan.Carpeta!;
        List<string> conservado = [];
        List<string> fallas = [];
        // Data is deleted only if the user asked for it and the plan allows it.
        bool borrar = op.BorrarDatos && plan.PuedeBorrarDatos;

        if (borrar)
        {
            // Lo único irreparable, antes que nada: si falla, no se quita lo demás.
            p.Report(AvanceInstalacion.Info("Respaldando tus datos…", 0));
            // RespaldarAsync throws ErrorInstalacion on any failure and nothing here catches it.
            // The run therefore stops before IIS, files or the database are touched.
            string respaldo = await RespaldarAsync(plan, carpeta, op.CarpetaRespaldo);
            conservado.Add("Respaldo de la base, del almacén y de la llave maestra en " + respaldo);
        }

        // Antes de borrar los archivos: si el sitio sigue vivo, sus DLL bloquean la carpeta.
        p.Report(AvanceInstalacion.Info("Quitando el sitio de IIS…", 1));
        // The pool counts as shared if any application in it lies outside this site. The "/"
        // suffix keeps site "CA" from claiming "CA2/..." as its own.
        bool aunLoUsaOtro = _iis.AplicacionesDelAppPool(plan.AppPool).Any(app => !app.StartsWith(plan.Sitio + "/", StringComparison.OrdinalIgnoreCase));
        if (!aunLoUsaOtro)
        {
            Paso("Detener Control Agent", () => _iis.DetenerAppPool(plan.AppPool));
        }
        Paso("Eliminar el sitio", () => _iis.EliminarSitio(plan.Sitio));
        if (!aunLoUsaOtro)
        {
            Paso("Eliminar el app pool", () => _iis.EliminarAppPool(plan.AppPool));
        }
        else
        {
            conservado.Add("El app pool " + plan.AppPool + " también lo usa otro sitio; no se detuvo ni se eliminó.");
        }

        p.Report(AvanceInstalacion.Inicio(2));
        ConfiguracionActualizador? act = plan.Actualizador;
        if (act is not null)
        {
            Paso("Detener el servicio de actualización", () => _sistema.DetenerServicio(act.NombreServicio));
            Paso("Eliminar el servicio de actualización", () => _sistema.EliminarServicio(act.NombreServicio));
            Paso("Borrar el servicio de actualización", () =>
            {
                _sistema.BorrarCarpeta(act.CarpetaServicio);
                _sistema.BorrarCarpeta(act.CarpetaAplicador);
                _sistema.BorrarCarpeta(_ubicaciones.RaizActualizador);
                // Parents are removed only if empty; Distinct avoids trying a shared parent twice.
                foreach (string? padre in new[] { Padre(act.CarpetaServicio), Padre(act.CarpetaAplicador) }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    _sistema.BorrarCarpetaSiVacia(padre);
                }
            });
        }
        // The certificate task is tied to this installation having its own updater.
        if (plan.Actualizador is not null)
        {
            Paso("Quitar la tarea de certificados HTTPS", () => _sistema.QuitarTareaProgramada("Control Agent Certificados"));
            Paso("Borrar la herramienta de certificados HTTPS", () => _sistema.BorrarCarpeta(_ubicaciones.CarpetaCertificados));
        }

        p.Report(AvanceInstalacion.Info("Borrando los archivos de Control Agent…", 3));
        if (plan.Puerto is { } puerto)
        {
            Paso("Quitar la regla del firewall", () => _sistema.QuitarReglaFirewall(InstalacionNueva.NombreReglaFirewall(puerto)));
        }
        // La carpeta por partes: se conserva la configuración y, si no se borran los datos, el almacén.
        Paso("Borrar la carpeta de Control Agent", () => _sistema.BorrarCarpetaExcepto(carpeta, borrar ? [ArchivoConfig] : [Almacen, ArchivoConfig]));
        Paso("Borrar la versión anterior", () => _sistema.BorrarCarpeta(carpeta.TrimEnd('\\', '/') + "_anterior"));
        if (!borrar)
        {
            conservado.Add("Tus XML y documentos: " + Path.Combine(carpeta, Almacen));
        }

        // Lo que comparten las instalaciones del equipo solo se quita con la última.
        p.Report(AvanceInstalacion.Inicio(4));
        if (plan.UltimaInstalacion)
        {
            Paso("Cerrar el navegador del portal SAT", () =>
            {
                // The count is the number of processes still running. Throwing makes Paso record a
                // failure and leaves the folder in place.
                int sigue = _sistema.TerminarProcesosEnCarpeta(_ubicaciones.CarpetaNavegador);
                if (sigue > 0)
                {
                    throw new InvalidOperationException($"{sigue} proceso(s) siguen abiertos; no se borró {_ubicaciones.CarpetaNavegador}");
                }
                _sistema.BorrarCarpeta(_ubicaciones.CarpetaNavegador);
            });
            Paso("Borrar los accesos directos", () => _sistema.BorrarAccesoDirecto("Control Agent.url"));
        }

        // La base antes que la llave maestra: si la base no se borra, la llave se conserva.
        p.Report(AvanceInstalacion.Inicio(5));
        if (borrar)
        {
            // Skipping the key on failure matters: without the key, a database that survived could
            // no longer be read. PasoAsync reports success, so this branch can depend on it.
            if (!await PasoAsync("Eliminar la base", () => _sql.EliminarBaseAsync(plan.CadenaMaster!, plan.Base!), fallas, p))
            {
                conservado.Add("La llave maestra se conservó porque la base no se pudo borrar.");
            }
            else if (plan.UltimaInstalacion)
            {
                // The key is removed only when the database is gone and no other installation on
                // this machine remains.
                Paso("Borrar la llave maestra", () => _sistema.BorrarVariableMaquina("DESCARGAXML_MASTER_KEY"));
            }
            else
            {
                conservado.Add($"La llave maestra se conservó: la usa otra instalación de Control Agent en este servidor.");
            }
        }
        else
        {
            if (plan.Base is not null)
            {
                conservado.Add($"La base de datos {plan.Base}");
            }
            conservado.Add("La llave maestra (variable de sistema DESCARGAXML_MASTER_KEY)");
        }
        conservado.Add("Los respaldos .bak de actualizaciones anteriores, en la carpeta de respaldos de SQL Server");
        if (Directory.Exists(RutaRespaldos))
        {
            conservado.Add("Los respaldos de Control Agent (" + RutaRespaldos + ")");
        }

        // Mientras algo falló, la configuración se queda en su sitio, para que un segundo intento
        // siga sabiendo qué instalación es esta.
        if (fallas.Count == 0)
        {
            // Because the config file is kept after any failure, a second PrepararAsync can still
            // recognise this folder as an installation.
            Paso("Borrar la configuración instalada", () => _sistema.BorrarArchivo(Path.Combine(carpeta, ArchivoConfig)));
            if (borrar)
            {
                // This runs only when data is deleted; otherwise the store is kept inside the
                // folder.
                Paso("Borrar la carpeta de Control Agent", () => _sistema.BorrarCarpeta(carpeta));
            }
        }
        if (fallas.Count == 0 && plan.UltimaInstalacion)
        {
            // Solo cuando esta fue la última instalación de Control Agent en este equipo.
            Paso("Borrar el ícono", () => _sistema.BorrarArchivo(_ubicaciones.RutaIcono));
            // Y esta carpeta, con el desinstalador adentro: lo último de todo, y solo si todo lo
            // demás salió bien.
            Paso("Borrar el desinstalador", () => _sistema.BorrarCarpeta(_ubicaciones.CarpetaInstalador));
        }
        // This also counts failures from the icon and installer steps above. If either fails, the
        // entry in installed apps stays, so the uninstall can be run again.
        bool se = fallas.Count == 0;
        if (se)
        {
            // Esta instalación ya no está en el equipo.
            EntradaDesinstalacion.Quitar(_registro, plan.Sitio);
        }
        return new ResultadoDesinstalacion(conservado, fallas, se);

        // Intenta una acción; si falla, la anota, publica el aviso y deja seguir a las siguientes.
        void Paso(string que, Action accion)
        {
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                fallas.Add(que + ": " + ex.Message);
                p.Report(AvanceInstalacion.Aviso(que + ": " + ex.Message));
            }
        }
    }

    /// <summary>Copia lo que no tiene marcha atrás ANTES de tocar algo: el .bak de la base, el
    /// almacén (los XML son el respaldo fiscal) y la llave maestra (sin ella no se leen las
    /// contraseñas guardadas en la base). Primero SQL Server, que puede negarse; después la copia,
    /// y se comprueba: no se borra nada hasta saber que lo otro está en su lugar.</summary>
    private async Task<string> RespaldarAsync(PlanDesinstalacion plan, string carpeta, string? destino)
    {
        if (string.IsNullOrWhiteSpace(destino))
        {
            throw new ErrorInstalacion("Elige la carpeta del respaldo; no se quitó nada.");
        }
        // Norma appends a trailing separator so the prefix test matches whole folder names only.
        // For example, C:\Datos2\ does not start with C:\Datos\, but C:\Datos\x\ does.
        string carpetaDestino = Norma(destino);
        // El respaldo no puede caer dentro de una carpeta que se va a borrar: se borraría a sí mismo.
        foreach (string adentro in CarpetasQueSeBorran(plan, carpeta))
        {
            // Shared folders are included even when this is not the last installation, so the
            // check is stricter than the actual deletion.
            if (carpetaDestino.StartsWith(Norma(adentro), StringComparison.OrdinalIgnoreCase))
            {
                throw new ErrorInstalacion($"La carpeta del respaldo no puede estar dentro de una carpeta que se va a borrar ({adentro}); no se quitó nada.");
            }
        }
        // The name has one-second resolution. If two runs land in the same second, the second one
        // is refused rather than merged into the first backup.
        string dir = Path.Combine(destino, $"ControlAgent_{plan.Sitio}_{Reloj():yyyyMMdd-HHmmss}");
        if (Directory.Exists(dir))
        {
            throw new ErrorInstalacion($"Ya existe el respaldo {dir}; no se quitó nada. Elige otra carpeta.");
        }
        try
        {
            // SQL Server goes first because it may refuse the backup. The .bak it returns is then
            // copied into the backup folder and checked.
            string bak = await _sql.RespaldarAsync(plan.CadenaMaster!, plan.Base!, "desinstalar");
            string bakCopia = Path.Combine(dir, Path.GetFileName(bak));
            _sistema.CopiarArchivo(bak, bakCopia);
            if (_sistema.TamanoArchivo(bakCopia) <= 0)
            {
                throw new IOException($"el respaldo {bakCopia} quedó vacío");
            }
            string almacen = Path.Combine(carpeta, Almacen);
            if (Directory.Exists(almacen))
            {
                string destinoAlmacen = Path.Combine(dir, Almacen);
                _sistema.CopiarCarpeta(almacen, destinoAlmacen);
                // Por tamaño: si la copia no coincide con el original, no se borra nada.
                if (_sistema.TamanoCarpeta(destinoAlmacen) != _sistema.TamanoCarpeta(almacen))
                {
                    throw new IOException($"la copia del almacén no coincide con el original ({destinoAlmacen})");
                }
            }
            string? llave = _sistema.LeerVariableMaquina("DESCARGAXML_MASTER_KEY");
            // With no key set, the backup still succeeds and simply has no key file.
            if (!string.IsNullOrWhiteSpace(llave))
            {
                string archivoLlave = Path.Combine(dir, "llave-maestra.txt");
                _sistema.EscribirArchivo(archivoLlave, "Llave maestra de Control Agent (variable de sistema DESCARGAXML_MASTER_KEY).\r\nGuárdala en un lugar seguro: sin ella no se pueden leer las contraseñas guardadas en la base.\r\n\r\n" + llave + "\r\n");
                if (!_sistema.ExisteArchivo(archivoLlave))
                {
                    throw new IOException($"no se escribió {archivoLlave}");
                }
            }
            return dir;
        }
        catch (Exception ex) when (ex is not ErrorInstalacion)
        {
            throw new ErrorInstalacion("No pude respaldar tus datos; no se quitó nada. " + ex.Message);
        }
    }

    /// <summary>Una carpeta es de Control Agent si tiene su configuración o su DLL web; otro sitio
    /// de IIS puede apuntar a una carpeta sin ser Control Agent.</summary>
    private static bool EsInstalacion(string carpeta)
    {
        return Directory.Exists(carpeta) && (File.Exists(Path.Combine(carpeta, ArchivoConfig)) || File.Exists(Path.Combine(carpeta, "DescargaXML.Web.dll")));
    }

    private static string Norma(string ruta) => Path.GetFullPath(ruta).TrimEnd('\\', '/') + '\\';

    /// <summary>
    /// The separator is trimmed first so that C:\A\B\ yields C:\A rather than C:\A\B.
    /// </summary>
    private static string? Padre(string ruta) => Path.GetDirectoryName(ruta.TrimEnd('\\', '/'));

    private IEnumerable<string> CarpetasQueSeBorran(PlanDesinstalacion plan, string carpeta)
    {
        yield return carpeta;
        yield return carpeta.TrimEnd('\\', '/') + "_anterior";
        yield return _ubicaciones.CarpetaNavegador;
        yield return _ubicaciones.CarpetaInstalador;
        yield return _ubicaciones.RaizActualizador;
        if (plan.Actualizador is { } act)
        {
            yield return act.CarpetaServicio;
            yield return act.CarpetaAplicador;
        }
    }

    /// <summary>
    /// This returns whether the action succeeded, so the caller can decide whether the dependent
    /// step runs.
    /// </summary>
    private static async Task<bool> PasoAsync(string que, Func<Task> accion, List<string> fallas, IProgress<AvanceInstalacion> p)
    {
        try
        {
            await accion();
            return true;
        }
        catch (Exception ex)
        {
            fallas.Add(que + ": " + ex.Message);
            p.Report(AvanceInstalacion.Aviso(que + ": " + ex.Message));
            return false;
        }
    }
}
