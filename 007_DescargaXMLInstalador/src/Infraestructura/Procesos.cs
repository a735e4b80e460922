using System.Diagnostics;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Ejecuta un proceso externo sin amarrarse al idioma ni a la ruta de la consola.
///
/// Ni <c>powershell.exe</c>, que es otro tipo de parsing y otro binario en cada versión de
/// Windows, ni <c>%ComSpec%</c>, que apunta a un <c>cmd.exe</c> que puede no estar donde
/// uno piensa: el ejecutable se llama directo.
/// </summary>
public static class Procesos
{
    /// <param name="argumentos">Los argumentos como arreglo: nunca se arman como texto.</param>
    /// <returns>Código de salida y salida combinada.</returns>
    public static (int Codigo, string Salida) Ejecutar(
        string exe,
        IEnumerable<string> argumentos,
        TimeSpan? limite = null,
        TimeSpan? esperaLectura = null)
    {
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each element is quoted by the runtime as one argument, so a site name with spaces stays
        // whole.
        foreach (var arg in argumentos)
            info.ArgumentList.Add(arg);

        using var proceso = Process.Start(info) ?? throw new InvalidOperationException($"No se pudo iniciar {exe}.");

        // Leerlo todo antes de esperar la salida: si llenan su búfer se bloquean entre
        // ellos y WaitForExit nunca vuelve.
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var error = proceso.StandardError.ReadToEndAsync();

        // The default limit is 10 minutes; on timeout the whole process tree is killed and
        // TimeoutException is thrown.
        if (!proceso.WaitForExit(limite ?? TimeSpan.FromMinutes(10)))
        {
            proceso.Kill(entireProcessTree: true);
            throw new TimeoutException($"{Path.GetFileName(exe)} no terminó a tiempo.");
        }

        // Waits at most 30 s by default for the readers; the result is ignored and unfinished
        // reads become empty.
        Task.WaitAll([salida, error], esperaLectura ?? TimeSpan.FromSeconds(30));

        // Stdout first, then stderr, concatenated rather than interleaved.
        return (proceso.ExitCode, Leido(salida) + Leido(error));
    }

    // Un proceso que deja hijos pegados puede no avisar nunca que cerró la salida: la espera
    // tiene techo y la salida se da por incompleta antes que quedar el instalador en
    // "aplicando cambios..." para siempre. El código de salida ya es verídico.
    private static string Leido(Task<string> tarea) =>
        tarea.IsCompletedSuccessfully ? tarea.Result : "";
}
