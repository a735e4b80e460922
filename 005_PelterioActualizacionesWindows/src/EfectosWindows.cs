/*
 * Windows adapters for the machine ports the updater's applier uses, with EfectosWindows bundling
 * them and Crear wiring them together. One Procesos instance is shared: IisWindows runs its
 * commands through it, and the record also exposes it. IisWindows drives appcmd.exe and reads the
 * current state before each stop or start, so repeating a call does nothing. ComprobadorSitioHttp
 * polls a URL until it succeeds or time runs out, and EspacioDisco reports free space on the
 * volume of a path.
 */
using System.Runtime.Versioning;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Windows;

/// <summary>Las implementaciones de Windows de los puertos del equipo que usa el Aplicador.</summary>
public sealed record EfectosWindows(
    IServiciosWindows Servicios,
    IIis Iis,
    ISqlAgente Sql,
    IProcesos Procesos,
    IComprobadorSitio Sitio,
    IEspacioDisco Disco)
{
    [SupportedOSPlatform("windows")]
    public static EfectosWindows Crear(ConfiguracionActualizador config)
    {
        // One process runner serves both the IIS adapter and the Procesos port. The SQL adapter
        // gets the site folder from the configuration.
        var procesos = new Procesos();
        return new EfectosWindows(new ServiciosWindows(), new IisWindows(procesos), new SqlAgenteServidor(config.CarpetaSitio),
            procesos, new ComprobadorSitioHttp(), new EspacioDisco());
    }
}

/// <summary>IIS por <c>appcmd.exe</c>: detiene e inicia el app pool y el sitio, y lee el estado del pool.</summary>
public sealed class IisWindows(IProcesos procesos) : IIis
{
    private static readonly string Appcmd = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "appcmd.exe");

    /// <summary>
    /// Time allowed for each state-changing appcmd call made through Ejecutar.
    /// </summary>
    private static readonly TimeSpan Limite = TimeSpan.FromMinutes(2);

    public void DetenerAppPool(string nombre)
    {
        // appcmd answers non-zero when the pool is already stopped; that is the state wanted.
        if (AppPoolIniciado(nombre)) Ejecutar("stop", "apppool", $"/apppool.name:{nombre}");
    }

    public void IniciarAppPool(string nombre)
    {
        // Starts the pool only when it does not already read as Started.
        if (!AppPoolIniciado(nombre)) Ejecutar("start", "apppool", $"/apppool.name:{nombre}");
    }

    public void IniciarSitio(string nombre)
    {
        // The exit code is ignored here. If listing fails, the output will not read "Started", so
        // a start is attempted and Ejecutar throws if that also fails.
        var (_, estado) = Leer("list", "site", nombre, "/text:state");
        if (!estado.Trim().Equals("Started", StringComparison.OrdinalIgnoreCase))
            Ejecutar("start", "site", $"/site.name:{nombre}");
    }

    public bool AppPoolIniciado(string nombre)
    {
        var (codigo, estado) = Leer("list", "apppool", nombre, "/text:state");
        // A non-zero code, such as for an unknown pool, counts as not started.
        return codigo == 0 && estado.Trim().Equals("Started", StringComparison.OrdinalIgnoreCase);
    }

    private void Ejecutar(params string[] argumentos)
    {
        // Waits synchronously for the async run. Any non-zero code throws with the full argument
        // list in the message.
        var codigo = procesos.EjecutarAsync(Appcmd, argumentos, Limite).GetAwaiter().GetResult();
        if (codigo != 0)
            throw new InvalidOperationException($"appcmd {string.Join(' ', argumentos)} terminó con código {codigo}.");
    }

    private static (int Codigo, string Salida) Leer(params string[] argumentos)
    {
        // Reading runs appcmd directly rather than through procesos, because the state has to be
        // captured from standard output. ArgumentList passes each argument separately.
        var inicio = new System.Diagnostics.ProcessStartInfo(Appcmd) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var argumento in argumentos) inicio.ArgumentList.Add(argumento);
        using var proceso = System.Diagnostics.Process.Start(inicio)
            ?? throw new InvalidOperationException("No pude iniciar appcmd.exe.");
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // block the child process.
        var salida = proceso.StandardOutput.ReadToEnd();
        proceso.WaitForExit();
        return (proceso.ExitCode, salida);
    }
}

/// <summary>Sondea una URL del sitio hasta que conteste 200 o se acabe el límite.</summary>
public sealed class ComprobadorSitioHttp : IComprobadorSitio
{
    private static readonly TimeSpan Pausa = TimeSpan.FromSeconds(5);

    public async Task<bool> RespondeAsync(Uri url, TimeSpan limite)
    {
        // Each request has 30 seconds. The loop always tries at least once and pauses 5 seconds
        // after any failure or non-success status, then checks the deadline. With a 12-second
        // limit, tries start at about 0, 5 and 10 seconds; after the third pause it is 15 seconds,
        // past the deadline, so the method returns false.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var fin = DateTimeOffset.UtcNow + limite;
        do
        {
            try
            {
                using var respuesta = await http.GetAsync(url);
                if (respuesta.IsSuccessStatusCode) return true;
            }
            catch (HttpRequestException) { /* el sitio aún no levanta */ }
            catch (TaskCanceledException) { /* tardó más que el timeout */ }
            await Task.Delay(Pausa);
        }
        while (DateTimeOffset.UtcNow < fin);
        return false;
    }
}

/// <summary>Bytes libres del volumen de una ruta.</summary>
public sealed class EspacioDisco : IEspacioDisco
{
    /// <summary>
    /// GetFullPath resolves a relative path first, so the root taken always names a volume.
    /// </summary>
    public long BytesLibres(string ruta) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ruta))!).AvailableFreeSpace;
}
