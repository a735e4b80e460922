/*
 * Chooses how to start from the arguments and from whether the session is interactive. It then
 * runs one of four modes: uninstall, adoption in a console, the graphical wizard, or the console
 * wizard. Arranque holds the argument checks, which Main calls twice, and ConsolaWindows attaches
 * or allocates a Win32 console before a console mode runs. Uninstall runs twice: the first pass
 * copies the executable to a temporary folder and relaunches it with --relanzado, and only that
 * second process does the work. All other modes share one timestamped log in the executable's
 * folder, which is disposed on every exit path. If the window cannot run, the wizard falls back to
 * the console.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana;
using DescargaXML.Instalador.Ventana.Vistas;

namespace DescargaXML.Instalador;

public static class Arranque
{
        /// <summary>
        /// Decide cómo arrancar, en este orden: desinstalar, adoptar, la ventana en una sesión interactiva salvo que se pida `--consola`, y si no la consola.
        /// </summary>
        public static ModoArranque Elegir(IReadOnlyList<string> args, bool interactivo)
        {
                // --desinstalar wins over every other flag, and all comparisons ignore case. For
                // example, ["--adoptar", "--DESINSTALAR"] yields Desinstalar.
                if (args.Any(a => a.Equals("--desinstalar", StringComparison.OrdinalIgnoreCase)))
                {
                        return ModoArranque.Desinstalar;
                }

                if (args.Any(a => a.Equals("--adoptar", StringComparison.OrdinalIgnoreCase)))
                {
                        return ModoArranque.Adoptar;
                }

                // A non-interactive session always gets Consola, even without --consola.
                if (interactivo && !args.Any(a => a.Equals("--consola", StringComparison.OrdinalIgnoreCase)))
                {
                        return ModoArranque.Ventana;
                }

                return ModoArranque.Consola;
        }

        /// <summary>
        /// El sitio a desinstalar, indicado con `--sitio`.
        /// </summary>
        public static string? SitioDesinstalar(IReadOnlyList<string> args)
        {
                // The loop stops one short of the end so that args[i + 1] is always in range. A
                // trailing "--sitio", or one followed by a blank value, is skipped and the search
                // goes on. For example, ["--sitio", " ", "--sitio", "A"] returns "A", and the
                // first valid pair wins.
                for (var i = 0; i < args.Count - 1; i++)
                {
                        if (args[i].Equals("--sitio", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[i + 1]))
                        {
                                return args[i + 1];
                        }
                }

                return null;
        }

        /// <summary>
        /// Marca la segunda vuelta que la desinstalación se da a sí misma. Sin ella, el proceso relanzado intentaría relanzarse otra vez.
        /// </summary>
        public static bool EsRelanzado(IReadOnlyList<string> args)
        {
                return args.Any(a => a.Equals("--relanzado", StringComparison.OrdinalIgnoreCase));
        }
}

/// <summary>
/// Asegura una consola para los modos que la necesitan cuando el proceso arrancó sin ella.
/// </summary>
internal static class ConsolaWindows
{
        /// <summary>
        /// GetConsoleWindow returns a zero handle when no console is attached to the process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern nint GetConsoleWindow();

        [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
        private static extern bool AllocConsole();

        /// <summary>
        /// Returns true if a console was already attached or one could be allocated. errorWin32 is
        /// set only when allocation fails, and SetLastError = true on AllocConsole is what lets
        /// GetLastWin32Error read it.
        /// </summary>
        public static bool Asegurar(out int errorWin32)
        {
                errorWin32 = 0;
                if (GetConsoleWindow() != IntPtr.Zero)
                {
                        return true;
                }

                if (AllocConsole())
                {
                        return true;
                }

                // The error is read straight after the failed call, before any other interop call
                // can replace it.
                errorWin32 = Marshal.GetLastWin32Error();
                return false;
        }

        public static string Describir(int errorWin32)
        {
                // Formats the code followed by the system's text for it in parentheses.
                return $"{errorWin32} ({new Win32Exception(errorWin32).Message})";
        }
}

/// <summary>
/// Punto de entrada del instalador: primero intenta la ventana, y si no se puede abrir, sigue en la consola con el mismo registro. `--consola` fuerza la consola.
/// </summary>
internal static class Program
{
        /// <summary>
        /// WPF windows and MessageBox need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
                // Only the first pass relaunches, and it does so before any log is created. The
                // copy carries --relanzado, so it skips this branch and runs the uninstall.
                if (Arranque.Elegir(args, Environment.UserInteractive) == ModoArranque.Desinstalar && !Arranque.EsRelanzado(args))
                {
                        // Se relanza desde una copia en TEMP para no correr desde la carpeta que se desinstala.
                        return Relanzar(args);
                }

                var raiz = AppContext.BaseDirectory;

                Registro registro;
                try
                {
                        // The log name carries the local time down to the second. If the file
                        // cannot be created, for example in a read-only folder, nothing can be
                        // logged, so a message box explains the problem and the exit code is 1.
                        registro = new Registro(Path.Combine(raiz, $"instalador-{DateTime.Now:yyyyMMdd-HHmmss}.log"));
                }
                catch (Exception e)
                {
                        _ = MessageBox.Show(
                                $"No pude crear el registro del instalador en {raiz}.\n\n{e.Message}\n\nDescomprime el ZIP completo en una carpeta del disco y vuelve a abrir Instalar.exe desde ahí.",
                                "Control Agent",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        return 1;
                }

                // The using block disposes the log on every return below.
                using (registro)
                {
                        // Falls back to 1.0.0 when the assembly carries no version.
                        var version = typeof(Program).Assembly.GetName().Version ?? new Version(1, 0, 0);

                        // Computed again from the same inputs, so it matches the earlier check.
                        var modo = Arranque.Elegir(args, Environment.UserInteractive);
                        if (modo == ModoArranque.Desinstalar)
                        {
                                var sitioDesinstalar = Arranque.SitioDesinstalar(args);
                                if (sitioDesinstalar == null)
                                {
                                        _ = MessageBox.Show("Falta el sitio a desinstalar (--sitio).", "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return 1;
                                }

                                // A null result from the uninstall window becomes exit code 1.
                                return AplicacionAsistente.EjecutarDesinstalacion(registro, sitioDesinstalar, version) ?? 1;
                        }

                        if (modo == ModoArranque.Adoptar)
                        {
                                // Adoption talks through a console, so one must exist. If none can
                                // be opened, the failure goes to the log and to a message box,
                                // because there is no console to show it.
                                if (!ConsolaWindows.Asegurar(out var error))
                                {
                                        registro.Linea("No pude abrir una consola. Error de Windows " + ConsolaWindows.Describir(error) + ".");
                                        _ = MessageBox.Show("No pude abrir una consola.\nRegistro: " + registro.Ruta, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return 1;
                                }

                                return ModoAdoptar(registro, version);
                        }

                        if (modo == ModoArranque.Ventana)
                        {
                                // A non-null code means the window ran and its code is final. A
                                // null code falls through to the console path below, the same path
                                // that Consola mode takes.
                                var codigo = AplicacionAsistente.Ejecutar(registro, raiz, version);
                                if (codigo != null)
                                {
                                        return codigo.Value;
                                }
                        }

                        if (!ConsolaWindows.Asegurar(out var errorConsola))
                        {
                                registro.Linea("No pude abrir una consola. Error de Windows " + ConsolaWindows.Describir(errorConsola) + ".");
                                _ = MessageBox.Show("No pude abrir ni la ventana del asistente ni una consola.\nRegistro: " + registro.Ruta, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
                                return 1;
                        }

                        // The fallback warning is passed only when AplicacionAsistente.MotivoCaida
                        // is non-null; otherwise the console starts without a warning.
                        return ModoConsola(registro, raiz, version, AplicacionAsistente.MotivoCaida == null ? null : "No se pudo abrir la ventana del instalador; sigue en modo consola. Detalle en " + registro.Ruta + ".");
                }
        }

        /// <summary>
        /// Copies the running executable into a fresh temporary folder and starts it with the same
        /// arguments plus --relanzado. It returns 0 without waiting, so this process ends and no
        /// longer runs from the folder being uninstalled.
        /// </summary>
        private static int Relanzar(string[] args)
        {
                try
                {
                        // The "N" format gives 32 hex digits with no dashes. Each run gets its own
                        // folder, so File.Copy, which does not overwrite, never finds an existing
                        // file.
                        var workDir = Path.Combine(Path.GetTempPath(), "ControlAgentDesinstalar-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(workDir);

                        var copia = Path.Combine(workDir, "Instalar.exe");
                        File.Copy(Environment.ProcessPath!, copia);

                        var proceso = new ProcessStartInfo(copia)
                        {
                                UseShellExecute = false,
                        };
                        // ArgumentList passes each argument as its own item, so arguments
                        // containing spaces keep their boundaries.
                        foreach (var argumento in args)
                        {
                                proceso.ArgumentList.Add(argumento);
                        }

                        proceso.ArgumentList.Add("--relanzado");
                        _ = Process.Start(proceso);
                }
                catch (Exception e)
                {
                        // Any failure while creating the folder, copying or starting the process
                        // ends with a message box and exit code 1.
                        _ = MessageBox.Show(
                                "No pude preparar la desinstalación de Control Agent.\n\n" + e.Message,
                                "Control Agent",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        return 1;
                }

                return 0;
        }

        /// <summary>
        /// Builds the console wizard with the real Windows, IIS and SQL helpers, the package paths
        /// and a fixed default site folder, then runs it to the end. ErrorInstalacion shows only
        /// its message, while any other exception also writes its full text to the log. Both paths
        /// end with the log path and a wait for Enter, so the console stays readable before the
        /// process exits.
        /// </summary>
        private static int ModoConsola(Registro registro, string raiz, Version version, string? avisoCaida = null)
        {
                var consola = new ConsolaReal(registro);
                if (avisoCaida != null)
                {
                        consola.Aviso(avisoCaida);
                }

                int codigoEjecucion;
                try
                {
                        var paquete = RutasPaquete.Desde(raiz, version);
                        var sistema = new SistemaWindows();
                        var asistente = new Asistente(
                                consola,
                                sistema,
                                new IisAppcmd(),
                                new SqlAdminXmlAgent(),
                                paquete,
                                ServicioActualizacion.Predeterminado(sistema, paquete),
                                RegistroAplicacion.Predeterminado(sistema),
                                "C:\\inetpub\\wwwroot\\PelterioXmlAgent");
                        // Main is synchronous, so the task is waited on here.
                        // GetAwaiter().GetResult() rethrows the original exception rather than an
                        // AggregateException, which lets the catch for ErrorInstalacion see it
                        // directly.
                        codigoEjecucion = asistente.EjecutarAsync().GetAwaiter().GetResult();
                }
                catch (ErrorInstalacion e)
                {
                        consola.Error(e.Message);
                        codigoEjecucion = 1;
                }
                catch (Exception e)
                {
                        consola.Error("Error inesperado: " + e.Message);
                        registro.Linea(e.ToString());
                        codigoEjecucion = 1;
                }

                consola.Escribir("Registro de esta corrida: " + registro.Ruta);
                consola.Preguntar("Presiona Enter para cerrar");
                return codigoEjecucion;
        }

        /// <summary>
        /// Runs Adopcion with the same error handling and closing as ModoConsola. The exit code
        /// stays 0 unless an exception is caught.
        /// </summary>
        private static int ModoAdoptar(Registro registro, Version version)
        {
                var consola = new ConsolaReal(registro);
                var codigoEjecucion = 0;
                try
                {
                        // Package paths come from the executable's folder and the assembly
                        // version, and Adopcion receives only the version text from them.
                        var paquete = new RutasPaquete(AppContext.BaseDirectory, version);
                        var asistenteAdopcion = new Adopcion(
                                consola,
                                new SistemaWindows(),
                                new SqlAdminXmlAgent(),
                                paquete.VersionTexto,
                                RegistroAplicacion.Predeterminado(new SistemaWindows()));
                        asistenteAdopcion.EjecutarAsync().GetAwaiter().GetResult();
                }
                catch (ErrorInstalacion e)
                {
                        consola.Error(e.Message);
                        codigoEjecucion = 1;
                }
                catch (Exception e)
                {
                        consola.Error("Error inesperado: " + e.Message);
                        registro.Linea(e.ToString());
                        codigoEjecucion = 1;
                }

                consola.Escribir("Registro de esta corrida: " + registro.Ruta);
                consola.Preguntar("Presiona Enter para cerrar");
                return codigoEjecucion;
        }
}
