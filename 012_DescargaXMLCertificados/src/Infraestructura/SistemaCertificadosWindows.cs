/*
 * Implements ISistemaCertificados on Windows by driving appcmd, netsh and netstat as child
 * processes and by using X509Store for the LocalMachine certificate stores. Query methods return
 * raw tool output to AnalisisSistema for parsing and fall back to empty or null results when the
 * tool exits with a non-zero code. Mutating methods go through Exigir, which throws with the
 * tool's output on failure, and cleanup methods ignore the exit code. Every child process passes
 * through Ejecutar, which reads both output streams and enforces a time limit.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using DescargaXML.Certificados.Logica;

namespace DescargaXML.Certificados.Infraestructura;

/// <summary>Implementación real usando appcmd, netsh, netstat y X509Store.</summary>
public sealed class SistemaCertificadosWindows : ISistemaCertificados
{
    /// <summary>
    /// Fixed application id that netsh records with each certificate binding made here.
    /// </summary>
    private static readonly Guid AppId = new("8c3e5f2a-4b71-4d9e-a6c0-1f7b9d2e5a38");
    private static readonly string Windows = Environment.GetFolderPath(
        Environment.SpecialFolder.Windows);
    private static readonly string Appcmd = Path.Combine(
        Windows, "System32", "inetsrv", "appcmd.exe");
    private static readonly string Netsh = Path.Combine(
        Windows, "System32", "netsh.exe");
    private static readonly string Netstat = Path.Combine(
        Windows, "System32", "netstat.exe");

    /// <summary>
    /// Limit for any child process; one that runs longer is killed along with its child processes,
    /// and a TimeoutException is thrown.
    /// </summary>
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(60);

    public IReadOnlyList<CertificadoEnAlmacen> CertificadosDelAlmacen(string dominio)
    {
        using var almacen = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        almacen.Open(OpenFlags.ReadOnly);

        var lista = new List<CertificadoEnAlmacen>();
        foreach (var certificado in almacen.Certificates)
        {
            // Each certificate is disposed right after CertificadoEnAlmacen.Desde runs, so Desde
            // must copy out anything it needs.
            using (certificado)
            {
                lista.Add(CertificadoEnAlmacen.Desde(certificado, dominio));
            }
        }
        return lista;
    }

    public string ImportarPfx(byte[] pfx, string contrasena)
    {
        // MachineKeySet with PersistKeySet stores the private key for the machine and keeps it
        // after this process ends, which a machine-level binding needs.
        var certificados =
            X509CertificateLoader.LoadPkcs12Collection(pfx, contrasena,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        // The first certificate carrying a private key is taken as the site certificate; a PFX
        // without any throws before anything is added to a store.
        var principal = certificados.Cast<X509Certificate2>()
            .FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new InvalidOperationException(
                "El certificado no trae llave privada.");

        // QuitarDelAlmacen removes only certificates with this friendly name, so this label marks
        // what the tool may later delete.
        principal.FriendlyName = "Control Agent";

        using (var almacen = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            almacen.Open(OpenFlags.ReadWrite);
            almacen.Add(principal);
        }

        // La cadena (intermedios) va al almacén de autoridades intermedias: de
        // ahí el navegador arma la cadena completa.
        var intermedios = certificados.Cast<X509Certificate2>()
            .Where(c => !c.HasPrivateKey)
            .ToList();
        if (intermedios.Count > 0)
        {
            using var cadena = new X509Store(
                StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            cadena.Open(OpenFlags.ReadWrite);
            foreach (var intermedio in intermedios)
            {
                cadena.Add(intermedio);
            }
        }

        // La huella que queda es la de la copia del almacén, que es la que IIS
        // necesita enlazar.
        return CertificadoEnAlmacen.Normalizar(principal.Thumbprint);
    }

    public void QuitarDelAlmacen(string huella)
    {
        using var almacen = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        almacen.Open(OpenFlags.ReadWrite);
        foreach (var certificado in almacen.Certificates
            .Find(X509FindType.FindByThumbprint, huella, validOnly: false))
        {
            // Certificates matching the thumbprint but carrying another friendly name stay in the
            // store; each found instance is disposed either way.
            if (certificado.FriendlyName == "Control Agent")
            {
                almacen.Remove(certificado);
            }
            certificado.Dispose();
        }
    }

    public LecturaTsPlus LeerTsPlus()
    {
        var carpeta = CarpetaTsPlus();
        return carpeta is null
            ? new LecturaTsPlus(null, Array.Empty<ArchivoTsPlus>())
            : new LecturaTsPlus(carpeta, LectorTsPlus.Leer(carpeta));
    }

    /// <summary>%ProgramFiles(x86)%\TSplus\UserDesktop\files\cert, o la misma
    /// ruta bajo %ProgramFiles%. Si no existe ninguna, no hay nada que
    /// leer.</summary>
    private static string? CarpetaTsPlus()
    {
        // The x86 Program Files folder is checked first, and the plain Program Files one only when
        // the first is missing.
        var x86 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "TSplus", "UserDesktop", "files", "cert");
        if (Directory.Exists(x86))
        {
            return x86;
        }
        var conUna = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "TSplus", "UserDesktop", "files", "cert");
        return Directory.Exists(conUna) ? conUna : null;
    }

    public string? RutaFisicaSitio(string sitio)
    {
        // The trailing "/" selects the site's root virtual directory, e.g. "Default" becomes
        // "Default/".
        var (codigo, salida) = Ejecutar(Appcmd, "list", "vdir", sitio + "/",
            "/text:physicalPath");
        return codigo == 0 ? AnalisisSistema.RutaFisica(salida) : null;
    }

    public IReadOnlyList<BindingHttps> BindingsHttps(string sitio)
    {
        var (codigo, salida) = Ejecutar(Appcmd, "list", "site", "/xml");
        return codigo == 0
            ? AnalisisSistema.BindingsHttps(salida, sitio)
            : Array.Empty<BindingHttps>();
    }

    /// <summary>
    /// Each binding or site query runs its own "appcmd list site /xml", and a non-zero exit gives
    /// an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<BindingHttp> BindingsHttp(string sitio)
    {
        var (codigo, salida) = Ejecutar(Appcmd, "list", "site", "/xml");
        return codigo == 0
            ? AnalisisSistema.BindingsHttp(salida, sitio)
            : Array.Empty<BindingHttp>();
    }

    public void AgregarBindingHttps(string sitio, int puerto, string dominio)
    {
        // With port 443 and domain "ejemplo.com" this adds bindingInformation '*:443:ejemplo.com'
        // on all addresses; sslFlags 1 turns on SNI for the binding.
        Exigir(Appcmd,
            $"agregar el binding https {dominio}:{puerto} al sitio {sitio}",
            "set", "site", $"/site.name:{sitio}",
            $"/+bindings.[protocol='https',bindingInformation='*:{puerto}:{dominio}',sslFlags='1']");
    }

    public void QuitarBindingHttps(string sitio, BindingHttps binding)
    {
        Exigir(Appcmd,
            $"quitar el binding https {binding.Dominio}:{binding.Puerto}",
            "set", "site", $"/site.name:{sitio}",
            $"/-bindings.[protocol='https',bindingInformation='*:{binding.Puerto}:{binding.Dominio}']");
    }

    public IReadOnlyDictionary<int, string> PuertosDeSitios()
    {
        var (codigo, salida) = Ejecutar(Appcmd, "list", "site", "/xml");
        return codigo == 0
            ? AnalisisSistema.PuertosDeSitios(salida)
            : new Dictionary<int, string>();
    }

    /// <summary>
    /// Ports from the active TCP listener table, with duplicates across addresses removed.
    /// </summary>
    public IReadOnlyList<int> PuertosEnEscucha()
    {
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Select(e => e.Port).Distinct().ToList();
    }

    public int? PidEscuchando(int puerto)
    {
        var (codigo, salida) = Ejecutar(Netstat, "-ano");
        return codigo == 0 ? AnalisisSistema.PidEscuchando(salida, puerto) : null;
    }

    public string? QuienUsaPuerto(int puerto)
    {
        var pid = PidEscuchando(puerto);
        string? proceso = null;
        // The process name is skipped for the constant HTTP.sys PID, and a process that already
        // exited is left unnamed.
        if (pid is not null and not ConstantesCertificados.PidHttpSys)
        {
            try { proceso = Process.GetProcessById(pid.Value).ProcessName; }
            catch (ArgumentException) { }
        }
        // The listener table is consulted only when netstat gave no PID, so a port can still be
        // reported as listening without a known owner.
        return EstadoPuerto80.Quien(
            pid,
            proceso,
            PuertosDeSitios().TryGetValue(puerto, out var sitio) ? sitio : null,
            enEscucha: pid is null && PuertosEnEscucha().Contains(puerto));
    }

    /// <summary>
    /// One appcmd call lists the sites, then one more per site fetches its path; a site whose path
    /// lookup fails gets a null Ruta.
    /// </summary>
    public IReadOnlyList<(string Nombre, string? Ruta)> SitiosConRuta()
    {
        var (codigo, salida) = Ejecutar(Appcmd, "list", "site", "/xml");
        if (codigo != 0)
        {
            return Array.Empty<(string, string?)>();
        }
        return AnalisisSistema.NombresSitios(salida)
            .Select(n => (n, Ruta: RutaFisicaSitio(n)))
            .ToList();
    }

    public string? HuellaSslCert(string hostnamePort)
    {
        var (codigo, salida) = Ejecutar(Netsh, "http", "show", "sslcert",
            $"hostnameport={hostnamePort}");
        return codigo == 0 ? AnalisisSistema.HuellaDeSslCert(salida) : null;
    }

    public void AsociarSslCert(string hostnamePort, string huella)
    {
        // The interpolation wraps the GUID in braces, giving appid={...}, and the thumbprint is
        // looked up in the machine's MY store.
        Exigir(Netsh, $"asociar el certificado a {hostnamePort}",
            "http", "add", "sslcert", $"hostnameport={hostnamePort}",
            $"certhash={huella}", $"appid={{{AppId}}}", "certstorename=MY");
    }

    /// <summary>
    /// Exit code is ignored, so deleting a binding that does not exist does not throw.
    /// </summary>
    public void QuitarSslCert(string hostnamePort)
    {
        Ejecutar(Netsh, "http", "delete", "sslcert", $"hostnameport={hostnamePort}");
    }

    public void AbrirFirewall(string regla, int puerto)
    {
        // Deleting by name first leaves a single rule with that name after each run instead of
        // adding another.
        QuitarFirewall(regla);
        Exigir(Netsh, $"abrir el puerto {puerto} en el firewall",
            "advfirewall", "firewall", "add", "rule", $"name={regla}",
            "dir=in", "action=allow", "protocol=TCP", $"localport={puerto}");
    }

    public void QuitarFirewall(string regla)
    {
        Ejecutar(Netsh, "advfirewall", "firewall", "delete", "rule", $"name={regla}");
    }

    public (int Codigo, string Salida) EjecutarWinAcme(IReadOnlyList<string> argumentos)
    {
        // The executable is expected in a wacs subfolder of the tool's base directory; without it
        // nothing is started.
        var wacs = Path.Combine(AppContext.BaseDirectory, "wacs", "wacs.exe");
        if (!File.Exists(wacs))
        {
            throw new InvalidOperationException(
                @"No encuentro wacs\wacs.exe junto a la herramienta.");
        }
        return Ejecutar(wacs, argumentos.ToArray());
    }

    /// <summary>
    /// Turns a non-zero exit into an InvalidOperationException whose message carries the action and
    /// the trimmed combined output.
    /// </summary>
    private static void Exigir(string exe, string accion, params string[] argumentos)
    {
        var (codigo, salida) = Ejecutar(exe, argumentos);
        if (codigo != 0)
        {
            throw new InvalidOperationException(
                $"No pude {accion}: {salida.Trim()}");
        }
    }

    private static (int Codigo, string Salida) Ejecutar(string exe,
        params string[] argumentos)
    {
        // ArgumentList quotes each argument separately, so site names or paths with spaces reach
        // the tool intact.
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in argumentos)
        {
            info.ArgumentList.Add(arg);
        }

        using var proceso = Process.Start(info)
            ?? throw new InvalidOperationException($"No se pudo iniciar {Path.GetFileName(exe)}.");

        // Both streams are drained asynchronously before waiting; waiting first could block if the
        // child fills a pipe buffer.
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var error = proceso.StandardError.ReadToEndAsync();
        if (!proceso.WaitForExit(Espera))
        {
            proceso.Kill(entireProcessTree: true);
            throw new TimeoutException($"{Path.GetFileName(exe)} no terminó a tiempo.");
        }
        // After exit, each stream gets up to 30 more seconds; one still unfinished contributes an
        // empty string.
        Task.WaitAll(new Task[] { salida, error }, TimeSpan.FromSeconds(30));
        // Output is stdout followed by stderr, so parsers and error messages see both.
        return (proceso.ExitCode,
            (salida.IsCompletedSuccessfully ? salida.Result : "")
            + (error.IsCompletedSuccessfully ? error.Result : ""));
    }
}
