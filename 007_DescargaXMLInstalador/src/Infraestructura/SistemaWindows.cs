/*
 * Windows implementation of the installer's system port. It covers elevation and machine
 * variables, IIS and ASP.NET Core hosting detection and setup, SQL Server instance discovery,
 * ports and firewall rules, folder and file ACLs, services, HTTP probing, IPv4 addresses,
 * shortcuts, file and folder operations, process termination and scheduled tasks. External tools
 * run through Procesos.Ejecutar, and a non-zero exit code usually becomes ErrorInstalacion or
 * InvalidOperationException. Most removal methods return quietly when the target is already gone,
 * so an install or uninstall step can be repeated.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Instalador.Modelo;
using Microsoft.Win32;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// <see cref="ISistema"/> sobre Windows: servicios, registro, firewall, ACL, procesos, variables de máquina
/// y archivos. Las herramientas del sistema (sc, netsh, dism, iisreset, schtasks) se llaman directo por
/// <see cref="Procesos"/>.
/// </summary>
public sealed class SistemaWindows : ISistema
{
    /// <summary>
    /// Tools are called by absolute path under the system directory, so the calls do not depend on
    /// PATH.
    /// </summary>
    private static readonly string System32 = Environment.SystemDirectory;
    private static readonly string Sc = Path.Combine(System32, "sc.exe");
    private static readonly string Netsh = Path.Combine(System32, "netsh.exe");
    private static readonly string Schtasks = Path.Combine(System32, "schtasks.exe");
    private static readonly string Appcmd = Path.Combine(System32, "inetsrv", "appcmd.exe");
    /// <summary>
    /// How long service stop and start wait. WaitForStatus throws a timeout exception if the
    /// service has not reached the state by then.
    /// </summary>
    private static readonly TimeSpan EsperaServicio = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Well-known SIDs rather than account names, so the ACLs do not depend on the language of
    /// Windows.
    /// </summary>
    private static readonly SecurityIdentifier Administradores = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier SistemaLocal = new(WellKnownSidType.LocalSystemSid, null);

    public bool EsAdministrador()
    {
        using var identidad = WindowsIdentity.GetCurrent();
        // Under UAC, this is true only when the process runs with an elevated token.
        return new WindowsPrincipal(identidad).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public string? LeerVariableMaquina(string nombre) =>
        Environment.GetEnvironmentVariable(nombre, EnvironmentVariableTarget.Machine);

    /// <summary>
    /// Writing at machine level needs administrator rights.
    /// </summary>
    public void FijarVariableMaquina(string nombre, string valor) =>
        Environment.SetEnvironmentVariable(nombre, valor, EnvironmentVariableTarget.Machine);

    /// <summary>
    /// Setting the value to null removes the variable.
    /// </summary>
    public void BorrarVariableMaquina(string nombre) =>
        Environment.SetEnvironmentVariable(nombre, null, EnvironmentVariableTarget.Machine);

    /// <summary>
    /// IIS counts as active only when appcmd is present and the W3SVC service is running.
    /// </summary>
    public bool IisActivo() => File.Exists(Appcmd) && EstadoServicio("W3SVC") == EstadoServicioWindows.Corriendo;

    public void ActivarIis()
    {
        // DISM enables the web server, management console and WebSockets features, with /All to
        // pull in their parent features. It has up to 30 minutes.
        var (codigo, salida) = Procesos.Ejecutar(Path.Combine(System32, "dism.exe"),
            ["/Online", "/Enable-Feature", "/FeatureName:IIS-WebServerRole", "/FeatureName:IIS-WebServer",
             "/FeatureName:IIS-ManagementConsole", "/FeatureName:IIS-WebSockets", "/All", "/NoRestart", "/Quiet"],
            TimeSpan.FromMinutes(30));
        // 3010: quedó activo, pide reiniciar Windows.
        if (codigo != 0 && codigo != 3010)
            throw new ErrorInstalacion($"No pude activar IIS (DISM terminó con código {codigo}): {salida.Trim()}");
        // The service is started so IisActivo holds straight after enabling.
        IniciarServicio("W3SVC");
    }

    public bool HostingBundleInstalado()
    {
        var compartido = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet", "shared", "Microsoft.AspNetCore.App");
        // All three must hold: the IIS module DLL, the shared ASP.NET Core folder, and at least
        // one version folder in it that starts with "10.".
        return File.Exists(Path.Combine(System32, "inetsrv", "aspnetcorev2.dll"))
            && Directory.Exists(compartido)
            && Directory.EnumerateDirectories(compartido, "10.*").Any();
    }

    public void InstalarHostingBundle(string rutaInstalador)
    {
        // Runs the downloaded installer silently without a restart and accepts the same two exit
        // codes as the DISM call.
        var (codigo, salida) = Procesos.Ejecutar(rutaInstalador, ["/install", "/quiet", "/norestart"], TimeSpan.FromMinutes(20));
        if (codigo != 0 && codigo != 3010)
            throw new ErrorInstalacion($"El Hosting Bundle de .NET 10 no se instaló (código {codigo}). {salida.Trim()}");
    }

    public IReadOnlyList<string> InstanciasSqlLocales()
    {
        var instancias = new List<string>();
        // Both registry views are read, because an instance can be registered in either. A name
        // found twice is added once, compared without case.
        foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
            using var clave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (clave is null) continue;
            foreach (var nombre in clave.GetValueNames())
            {
                // La instancia predeterminada se nombra con el equipo solo.
                var servidor = nombre.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? Environment.MachineName
                    : Environment.MachineName + "\\" + nombre;
                // Instance SQLEXPRESS on machine SRV1 becomes "SRV1\SQLEXPRESS", and MSSQLSERVER
                // becomes just "SRV1".
                if (!instancias.Contains(servidor, StringComparer.OrdinalIgnoreCase)) instancias.Add(servidor);
            }
        }
        return instancias;
    }

    /// <summary>
    /// Only sees sockets already listening on TCP. Reserved ranges are reported separately by
    /// RangosPuertosReservados.
    /// </summary>
    public bool PuertoLibre(int puerto) =>
        !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == puerto);

    public IReadOnlyList<(int Inicio, int Fin)> RangosPuertosReservados()
    {
        // If netsh fails, the method returns no ranges instead of throwing.
        var (codigo, salida) = Procesos.Ejecutar(Netsh, ["interface", "ipv4", "show", "excludedportrange", "protocol=tcp"]);
        if (codigo != 0) return [];
        var rangos = new List<(int, int)>();
        // Only lines that start with two numbers match, so headers and separators are skipped. For
        // example, "  1000   1099" gives (1000, 1099).
        foreach (Match m in Regex.Matches(salida, @"^\s*(\d+)\s+(\d+)", RegexOptions.Multiline))
            rangos.Add((int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
        return rangos;
    }

    public void AbrirPuertoFirewall(string nombreRegla, int puerto)
    {
        // Removing the rule first keeps repeated calls from piling up duplicate rules with the
        // same name.
        QuitarReglaFirewall(nombreRegla);
        var (codigo, salida) = Procesos.Ejecutar(Netsh,
            ["advfirewall", "firewall", "add", "rule", $"name={nombreRegla}", "dir=in", "action=allow", "protocol=TCP", $"localport={puerto}"]);
        if (codigo != 0)
            throw new ErrorInstalacion($"No pude abrir el puerto {puerto} en el firewall de Windows: {salida.Trim()}");
    }

    public void QuitarReglaFirewall(string nombreRegla)
    {
        // Sin una regla con ese nombre netsh termina con error: no cuenta.
        Procesos.Ejecutar(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={nombreRegla}"]);
    }

    public void DarModificar(string carpeta, string identidad) => Dar(carpeta, identidad, FileSystemRights.Modify);

    public void DarLecturaEjecucion(string carpeta, string identidad) => Dar(carpeta, identidad, FileSystemRights.ReadAndExecute);

    private static void Dar(string carpeta, string identidad, FileSystemRights derechos)
    {
        // Creates the folder if it is missing, so the grant never fails for a folder that does not
        // exist yet.
        var dir = Directory.CreateDirectory(carpeta);
        var acl = dir.GetAccessControl();
        // AddAccessRule junta con la regla que ya hubiera: repetirlo no cambia nada.
        acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(identidad), derechos,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // The rule inherits to subfolders and files, so one grant covers the whole tree.
        dir.SetAccessControl(acl);
    }

    public void CopiarCarpeta(string origen, string destino) => Copiar(origen, destino, raiz: true);

    /// <summary>En la raíz no se pisan los datos del cliente (<see cref="Preservados"/>).</summary>
    private static void Copiar(string origen, string destino, bool raiz)
    {
        Directory.CreateDirectory(destino);
        foreach (var archivo in Directory.GetFiles(origen))
        {
            var nombre = Path.GetFileName(archivo);
            // At the root, a preserved name is skipped only when the destination already has it. A
            // first install therefore still copies it.
            if (raiz && Preservados.EsPreservado(nombre) && File.Exists(Path.Combine(destino, nombre))) continue;
            File.Copy(archivo, Path.Combine(destino, nombre), overwrite: true);
        }
        foreach (var carpeta in Directory.GetDirectories(origen))
        {
            var nombre = Path.GetFileName(carpeta);
            if (raiz && Preservados.EsPreservado(nombre) && Directory.Exists(Path.Combine(destino, nombre))) continue;
            // Recursion passes raiz: false, so preservation applies only to top-level entries.
            Copiar(carpeta, Path.Combine(destino, nombre), raiz: false);
        }
    }

    public void ProtegerArchivo(string ruta, string identidad)
    {
        // A new ACL is applied rather than merged. The file ends up with exactly three entries:
        // Administrators and SYSTEM with full control, and the given identity with Modify.
        var acl = new FileSecurity();
        // Sin herencia: si la carpeta es del dueño, heredar le daría de más.
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new FileSystemAccessRule(Administradores, FileSystemRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(SistemaLocal, FileSystemRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(identidad), FileSystemRights.Modify, AccessControlType.Allow));
        new FileInfo(ruta).SetAccessControl(acl);
    }

    public void ProtegerCarpeta(string carpeta)
    {
        var dir = Directory.CreateDirectory(carpeta);
        var acl = new DirectorySecurity();
        // Drops inherited entries without copying them. Only Administrators and SYSTEM keep
        // access, for the folder and everything below it.
        acl.SetAccessRuleProtection(true, false);
        const InheritanceFlags todo = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(Administradores, FileSystemRights.FullControl, todo, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(SistemaLocal, FileSystemRights.FullControl, todo, PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(acl);
    }

    public void ReiniciarIis()
    {
        var (codigo, salida) = Procesos.Ejecutar(Path.Combine(System32, "iisreset.exe"), ["/restart"], TimeSpan.FromMinutes(5));
        if (codigo != 0)
            throw new ErrorInstalacion($"No pude reiniciar los servicios de IIS: {salida.Trim()}");
    }

    public EstadoServicioWindows EstadoServicio(string nombre)
    {
        try
        {
            using var servicio = new ServiceController(nombre);
            // Running, Paused and any other settled state all map to Corriendo.
            return servicio.Status switch
            {
                ServiceControllerStatus.Stopped => EstadoServicioWindows.Detenido,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                    or ServiceControllerStatus.ContinuePending or ServiceControllerStatus.PausePending => EstadoServicioWindows.EnTransicion,
                _ => EstadoServicioWindows.Corriendo,
            };
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Asking the status of a service that is not installed throws, which is reported as
            // NoExiste.
            return EstadoServicioWindows.NoExiste;
        }
    }

    public void DetenerServicio(string nombre)
    {
        // A missing or stopped service is left alone, so stopping is repeatable.
        if (EstadoServicio(nombre) is EstadoServicioWindows.NoExiste or EstadoServicioWindows.Detenido) return;
        using var servicio = new ServiceController(nombre);
        // A stop already in progress is not requested again, only waited for.
        if (servicio.Status != ServiceControllerStatus.StopPending) servicio.Stop();
        servicio.WaitForStatus(ServiceControllerStatus.Stopped, EsperaServicio);
    }

    public void IniciarServicio(string nombre)
    {
        using var servicio = new ServiceController(nombre);
        // A start already pending is only waited for, up to EsperaServicio.
        if (servicio.Status == ServiceControllerStatus.Running) return;
        if (servicio.Status != ServiceControllerStatus.StartPending) servicio.Start();
        servicio.WaitForStatus(ServiceControllerStatus.Running, EsperaServicio);
    }

    public void RegistrarServicio(ServicioWindows servicio)
    {
        // Choosing create or config by existence lets one call both install and update a service.
        // The later steps need the service to exist, and each one throws on failure.
        var accion = EstadoServicio(servicio.Nombre) == EstadoServicioWindows.NoExiste ? "create" : "config";
        ExigirSc([accion, servicio.Nombre, .. servicio.ArgumentosConfiguracion()]);
        ExigirSc(["description", servicio.Nombre, servicio.Descripcion]);
        ExigirSc(["failure", servicio.Nombre, .. ServicioWindows.ArgumentosFallas()]);
        ExigirSc(servicio.ArgumentosIndicadorFallas());
    }

    public void EliminarServicio(string nombre)
    {
        if (EstadoServicio(nombre) == EstadoServicioWindows.NoExiste) return;
        // Deleting a service that is not installed is a no-op.
        ExigirSc(["delete", nombre]);
    }

    private static void ExigirSc(IReadOnlyList<string> argumentos)
    {
        // The first argument, the sc verb, names the failing step in the message.
        var (codigo, salida) = Procesos.Ejecutar(Sc, argumentos);
        if (codigo != 0)
            throw new InvalidOperationException($"sc {argumentos[0]} terminó con código {codigo}: {salida.Trim()}");
    }

    public async Task<bool> RespondeAsync(string url, TimeSpan limite, bool exigirExito)
    {
        var fin = DateTime.UtcNow + limite;
        // Each request may take at most 30 seconds, or the whole limit if that is shorter. When
        // exigirExito is false, any HTTP response counts as up.
        using var http = new HttpClient { Timeout = limite < TimeSpan.FromSeconds(30) ? limite : TimeSpan.FromSeconds(30) };
        while (true)
        {
            try
            {
                using var respuesta = await http.GetAsync(url);
                if (!exigirExito || respuesta.IsSuccessStatusCode) return true;
            }
            catch (HttpRequestException) { /* todavía no levanta */ }
            catch (TaskCanceledException) { /* no contestó en el tiempo de una petición */ }
            // Stops when one more 5-second pause would reach the deadline. With 12 seconds, tries
            // start at 0, 5 and 10 seconds, since 10 + 5 is past 12.
            if (DateTime.UtcNow + TimeSpan.FromSeconds(5) >= fin) return false;
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    public IReadOnlyList<DireccionRed> DireccionesIpv4Activas()
    {
        var direcciones = new List<DireccionRed>();
        foreach (var tarjeta in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down and the loopback interface are skipped.
            if (tarjeta.OperationalStatus != OperationalStatus.Up || tarjeta.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var propiedades = tarjeta.GetIPProperties();
            // True when the interface has an IPv4 gateway other than 0.0.0.0. The flag is applied
            // to every IPv4 address of that interface.
            var conPuerta = propiedades.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            foreach (var unicast in propiedades.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    direcciones.Add(new DireccionRed(unicast.Address.ToString(), conPuerta));
            }
        }
        return direcciones;
    }

    public void CopiarIcono(string destino)
    {
        try
        {
            var ensamblado = typeof(SistemaWindows).Assembly;
            // Manifest resource names carry a namespace prefix, so the icon is matched by the end
            // of its name.
            var recurso = ensamblado.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(AccesoDirecto.NombreRecursoIcono, StringComparison.OrdinalIgnoreCase));
            if (recurso is null) return;
            using var origen = ensamblado.GetManifestResourceStream(recurso)!;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            using var archivo = File.Create(destino);
            origen.CopyTo(archivo);
        }
        catch (Exception)
        {
            // Sin icono el acceso directo funciona igual.
        }
    }

    /// <summary>
    /// The public desktop, so a shortcut there appears for every user.
    /// </summary>
    private static string Escritorio(string nombreArchivo) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), nombreArchivo);

    public void CrearAccesoDirecto(string nombreArchivo, string contenido) => File.WriteAllText(Escritorio(nombreArchivo), contenido);

    public void BorrarAccesoDirecto(string nombreArchivo) => BorrarArchivo(Escritorio(nombreArchivo));

    public void BorrarCarpeta(string carpeta)
    {
        if (Directory.Exists(carpeta)) Directory.Delete(carpeta, recursive: true);
    }

    public void BorrarCarpetaSiVacia(string carpeta)
    {
        // Removes only an empty folder, so a folder that still has content survives.
        if (Directory.Exists(carpeta) && !Directory.EnumerateFileSystemEntries(carpeta).Any()) Directory.Delete(carpeta);
    }

    public void BorrarCarpetaExcepto(string carpeta, IReadOnlyCollection<string> conservar)
    {
        if (!Directory.Exists(carpeta)) return;
        // Un nombre suelto se toma dentro de la carpeta; una ruta completa queda como está.
        var intactas = conservar.Select(c => Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(carpeta, c)))).ToList();
        BorrarDentro(Path.GetFullPath(carpeta), intactas);
    }

    private static void BorrarDentro(string carpeta, IReadOnlyList<string> intactas)
    {
        // The listing is copied before anything is deleted, so deletions do not disturb the
        // enumeration.
        foreach (var entrada in Directory.EnumerateFileSystemEntries(carpeta).ToList())
        {
            if (intactas.Contains(entrada, StringComparer.OrdinalIgnoreCase)) continue;
            var esDir = Directory.Exists(entrada);
            // Una carpeta que contiene algo que se conserva se vacía por dentro.
            if (esDir && intactas.Any(i => i.StartsWith(entrada + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                BorrarDentro(entrada, intactas);
            else if (esDir)
                Directory.Delete(entrada, recursive: true);
            else
                File.Delete(entrada);
        }
    }

    public void BorrarArchivo(string ruta)
    {
        if (File.Exists(ruta)) File.Delete(ruta);
    }

    public void CopiarArchivo(string origen, string destino)
    {
        // A missing source is skipped silently, and the destination folder is created when needed.
        if (!File.Exists(origen)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destino))!);
        File.Copy(origen, destino, overwrite: true);
    }

    /// <summary>
    /// A missing file counts as 0 bytes.
    /// </summary>
    public long TamanoArchivo(string ruta) => File.Exists(ruta) ? new FileInfo(ruta).Length : 0;

    /// <summary>
    /// Sums the files in every subfolder; a missing folder gives 0.
    /// </summary>
    public long TamanoCarpeta(string carpeta) =>
        Directory.Exists(carpeta)
            ? new DirectoryInfo(carpeta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0;

    public bool ExisteArchivo(string ruta) => File.Exists(ruta);

    public void EscribirArchivo(string ruta, string contenido)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
        File.WriteAllText(ruta, contenido);
    }

    public int TerminarProcesosEnCarpeta(string carpeta)
    {
        // Returns how many processes are still running: 0 when all are gone, or when the folder is
        // blank or does not exist.
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return 0;
        foreach (var proceso in EnCarpeta(carpeta))
        {
            using (proceso)
            {
                // Kills each whole process tree, and any failure is left for the wait below to
                // count.
                try { proceso.Kill(entireProcessTree: true); }
                catch (Exception) { /* ya terminó o no hay acceso: lo cuenta la espera */ }
            }
        }
        // Polls every 250 ms for up to 30 seconds and disposes each listed process on every pass.
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var quedan = EnCarpeta(carpeta);
            foreach (var p in quedan) p.Dispose();
            if (quedan.Count == 0 || DateTime.UtcNow >= limite) return quedan.Count;
            Thread.Sleep(250);
        }
    }

    /// <summary>Procesos cuyo ejecutable está dentro de la carpeta; nunca con una raíz de unidad.</summary>
    private static List<Process> EnCarpeta(string carpeta)
    {
        // A drive root gives an empty list, so C:\ never selects every process on the drive. The
        // trailing separator keeps C:\App from matching C:\App2.
        var normal = Path.TrimEndingDirectorySeparator(Path.GetFullPath(carpeta));
        var raiz = Path.GetPathRoot(normal);
        if (raiz is null || Path.TrimEndingDirectorySeparator(raiz) == normal) return [];
        var prefijo = normal + Path.DirectorySeparatorChar;
        var dentro = new List<Process>();
        foreach (var proceso in Process.GetProcesses())
        {
            var es = false;
            // A process whose module cannot be read counts as outside. Non-matching processes are
            // disposed here, and the caller disposes the ones returned.
            try { es = proceso.MainModule?.FileName is { } exe && exe.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { /* sin acceso: es del sistema o de otro */ }
            if (es) dentro.Add(proceso);
            else proceso.Dispose();
        }
        return dentro;
    }

    public void RegistrarTareaProgramada(string nombre, string xml)
    {
        // The temporary file gets a unique name and is deleted in finally, whether or not schtasks
        // succeeded.
        var archivo = Path.Combine(Path.GetTempPath(), "tarea-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // El XML dice UTF-16: schtasks lo lee así.
            File.WriteAllText(archivo, xml, Encoding.Unicode);
            // /F replaces a task with the same name, so registering again updates it.
            var (codigo, salida) = Procesos.Ejecutar(Schtasks, ["/Create", "/TN", nombre, "/XML", archivo, "/F"]);
            if (codigo != 0)
                throw new InvalidOperationException($"No pude registrar la tarea programada {nombre}: {salida.Trim()}");
        }
        finally
        {
            File.Delete(archivo);
        }
    }

    public void QuitarTareaProgramada(string nombre)
    {
        // A non-zero query code is taken to mean the task is missing, and the method returns
        // quietly.
        var (existe, _) = Procesos.Ejecutar(Schtasks, ["/Query", "/TN", nombre]);
        if (existe != 0) return;
        var (codigo, salida) = Procesos.Ejecutar(Schtasks, ["/Delete", "/TN", nombre, "/F"]);
        if (codigo != 0)
            throw new InvalidOperationException($"No pude quitar la tarea programada {nombre}: {salida.Trim()}");
    }
}
