using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Windows;

/// <summary>
/// <see cref="Process.WaitForExitAsync(System.Threading.CancellationToken)"/> espera por eventos,
/// no sondea: cuesta casi nada en una máquina que corre días, y por eso el límite se arma con
/// <see cref="CancellationTokenSource(TimeSpan)"/> en vez de un <c>Delay</c> que quede tibio.
/// </summary>
public sealed class Procesos : IProcesos
{
    /// <summary>
    /// Waits for the process to exit or for the limit to pass. On timeout it kills the whole
    /// process tree and throws TimeoutException. Otherwise it returns the exit code, whatever its
    /// value.
    /// </summary>
    public async Task<int> EjecutarAsync(string ejecutable, IReadOnlyList<string> argumentos, TimeSpan limite)
    {
        var inicio = new ProcessStartInfo(ejecutable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each item itself, so arguments go in raw here, unlike
        // LanzarDesacoplado, which builds the line with LineaComando.
        foreach (var argumento in argumentos)
        {
            inicio.ArgumentList.Add(argumento);
        }

        using var proceso = Process.Start(inicio)
            ?? throw new InvalidOperationException($"No pude iniciar {ejecutable}.");
        // The limit starts counting after the process has started, so startup time is not charged
        // against it.
        using var cancelacion = new CancellationTokenSource(limite);
        try
        {
            await proceso.WaitForExitAsync(cancelacion.Token);
        }
        catch (OperationCanceledException)
        {
            // The process can exit between the cancellation and the Kill. Kill then throws
            // InvalidOperationException, which is ignored, and the timeout is still reported.
            try { proceso.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* ya no está */ }
            throw new TimeoutException(
                $"{Path.GetFileName(ejecutable)} no terminó en {limite.TotalMinutes:0.#} min.");
        }
        return proceso.ExitCode;
    }

    /// <summary>Sólo procesos cuya ruta principal está dentro de <paramref name="carpeta"/>. Procesos
    /// del sistema u otros (su <c>MainModule</c> es nulo o está fuera) no se tocan.</summary>
    public static bool EstaDentro(string? rutaEjecutable, string carpeta)
    {
        // A null or empty path is what a process with no readable MainModule gives, so it never
        // counts as inside.
        if (string.IsNullOrEmpty(rutaEjecutable) || string.IsNullOrWhiteSpace(carpeta))
        {
            return false;
        }
        // "C:\App\" and "C:\App" both normalise to "C:\App", so callers may pass either form.
        var carpetaNormalizada = Path.TrimEndingDirectorySeparator(Path.GetFullPath(carpeta));
        // Nunca una raíz de unidad: con `C:` como carpeta, `Path.Combine(root,"")` es `root`, y
        // `StartsWith` casaría cualquier proceso del sistema — incluido el propio servicio.
        var raiz = Path.GetPathRoot(carpetaNormalizada);
        if (raiz is not null
            && Path.TrimEndingDirectorySeparator(raiz) == carpetaNormalizada)
        {
            return false;
        }
        // The separator stops "C:\App" from matching "C:\Application\x.exe": the prefix becomes
        // "C:\App\".
        var prefijo = carpetaNormalizada + Path.DirectorySeparatorChar;
        // Case is ignored, as Windows paths are case-insensitive.
        return Path.GetFullPath(rutaEjecutable)
            .StartsWith(prefijo, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mata todo proceso cuya ruta esté dentro de <paramref name="carpeta"/> y espera a que ninguno
    /// quede para liberar sus archivos. Devuelve cuántos siguieron en pie al vencer la espera.
    /// </summary>
    public async Task<int> TerminarEnCarpetaAsync(string carpeta, TimeSpan espera)
    {
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            return 0;
        }

        foreach (var proceso in Process.GetProcesses())
        {
            using (proceso)
            {
                try
                {
                    if (EstaDentro(proceso.MainModule?.FileName, carpeta))
                    {
                        // entireProcessTree also kills children whose executable lies outside the
                        // folder.
                        proceso.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception)
                {
                    // Sin acceso a ese proceso, o ya murió solo. Lo que quede lo cuenta el bucle
                    // de abajo, no esta excepción.
                }
            }
        }

        // Polls every 250 ms and counts at least once. A zero wait returns the current count
        // without waiting.
        var inicio = Stopwatch.GetTimestamp();
        while (true)
        {
            var restantes = ContarEnCarpeta(carpeta);
            if (restantes == 0 || Stopwatch.GetElapsedTime(inicio) >= espera)
            {
                return restantes;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }
    }

    private static int ContarEnCarpeta(string carpeta)
    {
        var total = 0;
        foreach (var proceso in Process.GetProcesses())
        {
            using (proceso)
            {
                try
                {
                    if (EstaDentro(proceso.MainModule?.FileName, carpeta))
                    {
                        total++;
                    }
                }
                catch (Exception)
                {
                    // No se puede consultar: se asume fuera y no estorba.
                }
            }
        }
        return total;
    }

    [SupportedOSPlatform("windows")]
    public void LanzarDesacoplado(string ejecutable, IReadOnlyList<string> argumentos)
    {
        // The Unicode CreateProcess may write into the command-line buffer, so it gets a mutable
        // StringBuilder, not a string.
        var linea = new StringBuilder(LineaComando.Construir(ejecutable, argumentos));
        var inicio = new NativoProcesos.STARTUPINFO
        {
            cb = Marshal.SizeOf<NativoProcesos.STARTUPINFO>(),
        };
        // With a null application name, the executable is taken from the first token of the line,
        // which is why Construir puts it first and quoted. Handles are not inherited, and the
        // working folder is the executable's own.
        var ok = NativoProcesos.CreateProcessW(
            null,
            linea,
            IntPtr.Zero,
            IntPtr.Zero,
            false,
            NativoProcesos.CREATE_NEW_PROCESS_GROUP
                | NativoProcesos.DETACHED_PROCESS
                | NativoProcesos.CREATE_BREAKAWAY_FROM_JOB,
            IntPtr.Zero,
            Path.GetDirectoryName(ejecutable),
            in inicio,
            out var info);
        if (!ok)
        {
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(),
                $"No pude lanzar {Path.GetFileName(ejecutable)} fuera del job del servicio. Si el job no permite salir (JOB_OBJECT_LIMIT_BREAKAWAY_OK), el Aplicador moriría con el servicio.");
        }
        // El padre no necesita el handle del hilo ni del proceso.
        _ = NativoProcesos.CloseHandle(info.hThread);
        // Closing both handles leaves the child running. Nothing waits for it or reads its exit
        // code.
        _ = NativoProcesos.CloseHandle(info.hProcess);
    }
}

/// <summary>CreateProcess recibe la línea de comandos en crudo, sin tokenizar, y el otro lado come
/// comillas según las barras invertidas que haya delante: cada argumento se escapa como pide
/// CommandLineToArgvW, que es lo que espera el otro lado.</summary>
public static class LineaComando
{
    public static string Construir(string ejecutable, IEnumerable<string> argumentos)
    {
        var linea = new StringBuilder();
        Agregar(linea, ejecutable);
        foreach (var argumento in argumentos)
        {
            linea.Append(' ');
            Agregar(linea, argumento);
        }
        return linea.ToString();
    }

    /// <summary>
    /// Every argument is quoted, so an empty argument survives as "". Backslashes are doubled only
    /// before a quote. For example, a\"b becomes "a\\\"b".
    /// </summary>
    private static void Agregar(StringBuilder sb, string argumento)
    {
        sb.Append('"');
        for (var i = 0; i < argumento.Length; i++)
        {
            var barras = 0;
            while (i < argumento.Length && argumento[i] == '\\')
            {
                barras++;
                i++;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. C:\dir\
            // becomes "C:\dir\\".
            if (i == argumento.Length)
            {
                sb.Append('\\', barras * 2);
                break;
            }
            if (argumento[i] == '"')
            {
                sb.Append('\\', barras * 2 + 1);
                sb.Append('"');
            }
            else
            {
                // Backslashes that are not followed by a quote are taken literally, so they are
                // copied unchanged.
                sb.Append('\\', barras);
                sb.Append(argumento[i]);
            }
        }
        sb.Append('"');
    }
}

[SupportedOSPlatform("windows")]
internal static class NativoProcesos
{
    internal const uint CREATE_NEW_PROCESS_GROUP = 0x00000200;
    internal const uint DETACHED_PROCESS = 0x00000008;
    internal const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CreateProcessW(
        string? lpApplicationName,
        StringBuilder lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        in STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    internal struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
