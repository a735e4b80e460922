/*
 * Installs the Windows service that downloads and applies site updates, plus its applier, into the
 * folders given by UbicacionesActualizador. MotivoNoTocar is the gate checked before any stop or
 * copy: a copy marked not to process jobs, or an installed manifest that names another site
 * folder, leaves the service alone. Instalar stops, copies, protects the data root, writes the
 * JSON configuration and manifest, then registers and starts, in that order. InstalarOAvisar wraps
 * it so a service failure becomes a warning after the site itself is done.
 */
using Pelterio.Actualizaciones.Cliente.Equipo;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Rutas del servicio de actualización sin depender del servidor donde está el instalador.</summary>
public sealed record UbicacionesActualizador(
    string RaizDatos,
    string CarpetaServicio,
    string CarpetaAplicador)
{
    /// <summary>
    /// Data root under ProgramData, binaries under Program Files; used by Predeterminado.
    /// </summary>
    public static readonly UbicacionesActualizador Defecto = new(
        @"C:\ProgramData\PelterioControlAgent\Actualizador",
        @"C:\Program Files\PelterioControlAgent\Actualizador\servicio",
        @"C:\Program Files\PelterioControlAgent\Actualizador\aplicador");
}

/// <summary>
/// El servicio que descarga y aplica las actualizaciones del sitio, registrado en esta máquina.
/// </summary>
public sealed class ServicioActualizacion
{
    /// <summary>
    /// Service-manager key for querying, stopping, registering and starting, and also written into
    /// the updater's JSON configuration.
    /// </summary>
    public const string Nombre = "PelterioControlAgent Actualizador";
    public const string NombreVisible = "Control Agent Actualizador";
    public const string Descripcion =
        "Descarga y aplica las actualizaciones de Control Agent publicadas por PELTERIO.";

    private const string Ejecutable = "Pelterio.Actualizaciones.Servicio.exe";
    public const string AvisoCopia =
        "Esta instalación es una copia: el servicio de actualización queda con producción.";

    private readonly ISistema _sistema;
    private readonly RutasPaquete _paquete;
    private readonly UbicacionesActualizador _ubicaciones;
    /// <summary>
    /// Written into the JSON configuration; Predeterminado takes it from a default
    /// OpcionesLicenciamiento.
    /// </summary>
    private readonly string _urlServidor;

    public ServicioActualizacion(
        ISistema sistema,
        RutasPaquete paquete,
        UbicacionesActualizador ubicaciones,
        string urlServidor)
    {
        _sistema = sistema;
        _paquete = paquete;
        _ubicaciones = ubicaciones;
        _urlServidor = urlServidor;
    }

    /// <summary>Ruta predeterminada del actualizador usada por el wizard y por instalaciones sin ubicaciones explícitas.</summary>
    public static ServicioActualizacion Predeterminado(ISistema sistema, RutasPaquete paquete) =>
        new(sistema, paquete, UbicacionesActualizador.Defecto, new Core.Licencias.OpcionesLicenciamiento().UrlServidor);

    /// <summary>Ruta del manifiesto de la versión instalada.</summary>
    public string RutaManifiestoInstalado =>
        new RutasActualizador(_ubicaciones.RaizDatos).ManifiestoInstalado;

    /// <summary>
    /// Null cuando el servicio existente atiende este sitio (misma carpeta) o no hay ningún
    /// servicio de actualización en el servidor; si no, el motivo para no tocarlo.
    /// </summary>
    public string? MotivoNoTocar(string carpetaSitio, bool? procesarJobs)
    {
        // Only an explicit false counts as a copy; null falls through to the manifest check just
        // like true.
        if (procesarJobs == false)
        {
            return AvisoCopia;
        }
        var ruta = new RutasActualizador(_ubicaciones.RaizDatos);
        // A null from LeerActualizador is treated as no service on the server, so nothing blocks;
        // the same folder means this site already owns the service.
        var actualizador = VersionInstalada.LeerActualizador(ruta.ManifiestoInstalado);
        return actualizador is null || VersionInstalada.MismaCarpeta(actualizador.CarpetaSitio, carpetaSitio)
            ? null
            : "El servicio de actualización de este servidor atiende "
              + actualizador.CarpetaSitio
              + "; no se tocó. Para cambiarlo, corre Instalar.exe en esa carpeta.";
    }

    /// <summary>Detiene el servicio existente antes de copiar archivos del paquete.</summary>
    public void DetenerSiExiste(IProgress<AvanceInstalacion> p, string carpetaSitio, bool? procesarJobs)
    {
        if (MotivoNoTocar(carpetaSitio, procesarJobs) is not null)
        {
            return;
        }
        // Any state other than absent or stopped gets a stop request.
        if (_sistema.EstadoServicio(Nombre) is EstadoServicioWindows.NoExiste or EstadoServicioWindows.Detenido)
        {
            return;
        }
        p.Report(AvanceInstalacion.Info("Deteniendo el servicio de actualización…"));
        // Intentar turns service-manager exceptions into ErrorInstalacion.
        Intentar("detener", () => _sistema.DetenerServicio(Nombre));
    }

    /// <summary>
    /// Si falla el servicio, el sitio ya quedó listo: se reporta y se sigue.
    /// </summary>
    public void InstalarOAvisar(string carpetaSitio, Core.Instalacion.ConfiguracionInstalacion config,
        IProgress<AvanceInstalacion> p, bool esActualizacion)
    {
        try
        {
            Instalar(carpetaSitio, config, p);
        }
        catch (ErrorInstalacion error)
        {
            // Only ErrorInstalacion is caught here; any other exception still propagates to the
            // caller.
            var quedo = esActualizacion
                ? "El sitio ya quedó actualizado, pero el servicio de actualización no quedó listo."
                : "El sitio quedó listo, pero el servicio de actualización no quedó listo.";
            p.Report(AvanceInstalacion.Aviso(quedo + " " + error.Message + " Corre Instalar.exe y elige Reparar para reintentarlo."));
        }
    }

    /// <summary>Copia, configura, registra e inicia el servicio de actualización para este sitio.</summary>
    public void Instalar(string carpetaSitio, Core.Instalacion.ConfiguracionInstalacion config, IProgress<AvanceInstalacion> p)
    {
        // A package without the updater is reported as a warning, not an error, and the site
        // install goes on.
        if (!_paquete.TraeActualizador)
        {
            p.Report(AvanceInstalacion.Aviso("Este paquete no trae el servicio de actualización."));
            return;
        }

        var motivo = MotivoNoTocar(carpetaSitio, config.ProcesarJobs);
        if (motivo is not null)
        {
            p.Report(AvanceInstalacion.Aviso(motivo));
            return;
        }

        // MotivoNoTocar is already null at this point, so only the service state decides whether
        // to stop it before its files are replaced.
        DetenerSiExiste(p, carpetaSitio, config.ProcesarJobs);
        p.Report(AvanceInstalacion.Info("Copiando el servicio de actualización…"));
        var ruta = new RutasActualizador(_ubicaciones.RaizDatos);
        try
        {
            // Copy order: service, applier, ACL on the data root, JSON configuration, manifest
            // last. Only IO and access errors become ErrorInstalacion; other exceptions propagate.
            _sistema.CopiarCarpeta(_paquete.Servicio, _ubicaciones.CarpetaServicio);
            _sistema.CopiarCarpeta(_paquete.Aplicador, _ubicaciones.CarpetaAplicador);
            _sistema.ProtegerCarpeta(_ubicaciones.RaizDatos);
            ArchivoJson.Escribir(ruta.ActualizadorJson, new ConfiguracionActualizador(
                carpetaSitio,
                config.Sitio,
                config.AppPool,
                config.Puerto,
                _urlServidor,
                _ubicaciones.CarpetaServicio,
                _ubicaciones.CarpetaAplicador,
                InstalacionNueva.CarpetaNavegadorDestino,
                Nombre,
                @"C:\Program Files\PelterioControlAgent\Certificados"));
            // Overwrites any previous manifest; MotivoNoTocar later reads this file to learn which
            // site folder the service belongs to.
            File.Copy(_paquete.Manifiesto, ruta.ManifiestoInstalado, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ErrorInstalacion("No pude copiar los archivos del servicio de actualización: " + error.Message);
        }

        p.Report(AvanceInstalacion.Info("Registrando el servicio de actualización…"));
        var ejecutable = Path.Combine(_ubicaciones.CarpetaServicio, Ejecutable);
        // Registration comes before the start; a failure in either aborts the rest with
        // ErrorInstalacion.
        Intentar("registrar", () => _sistema.RegistrarServicio(new ServicioWindows(
            Nombre, NombreVisible, Descripcion, ejecutable)));
        Intentar("iniciar", () => _sistema.IniciarServicio(Nombre));
        p.Report(AvanceInstalacion.Info("El servicio de actualización quedó corriendo. Aplicará solo las versiones que publique PELTERIO para esta licencia."));
    }

    /// <summary>Convierte las fallas del administrador de servicios en ErrorInstalacion.</summary>
    private static void Intentar(string paso, Action accion)
    {
        try
        {
            accion();
        }
        catch (Exception error) when (error
            is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
        {
            throw new ErrorInstalacion($"No pude {paso} el servicio de actualización: {error.Message}");
        }
    }
}
