/*
 * Opens the WPF wizard window for installing or for uninstalling, then runs the message loop until
 * the window closes. Both entry points follow the same order: create the Application and window,
 * create the shared state, hook the unhandled-exception handler, build the adapters, execution
 * services, screen factory and AsistenteViewModel, then call Run. Once the state exists, every log
 * line and failure reason passes through Ocultar, so passwords and keys typed into the screens are
 * masked. Early failures end the install path with null, so the caller can go on in console mode,
 * and the uninstall path with exit code 1.
 */
using System.Windows;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Pantallas;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace DescargaXML.Instalador.Ventana.Vistas;

/// <summary>
/// Prepara y lanza <see cref="VentanaAsistente"/>. Si algo de aquí falla antes de que la
/// ventana exista, devuelve <c>null</c> para que se siga en modo consola; a partir de ahí,
/// el que maneja los errores es el <c>AsistenteViewModel</c>.
/// </summary>
public static class AplicacionAsistente
{
    /// <summary>
    /// Por qué el asistente no se pudo abrir o falló, ya oculto.
    /// <see langword="null"/> si el asistente sí se pudo abrir o nunca se corrió.
    /// </summary>
    public static string? MotivoCaida { get; private set; }

    /// <summary>No llama a <see cref="System.Windows.Application.Run()"/>.</summary>
    public static VentanaAsistente CrearVentana() => new();

    /// <summary>
    /// Returns null when the window could not be created or prepared, or when it failed before
    /// loading. Otherwise it returns the view model's exit code: 0 by default on a normal close,
    /// and 1 after a failure inside the loop.
    /// </summary>
    public static int? Ejecutar(
        Infraestructura.Registro registro,
        string? raiz,
        Version version)
    {
        void NL(string texto) => registro.Linea(texto);

        Application aplicacion;
        VentanaAsistente ventana;
        try
        {
            // OnMainWindowClose makes Run return as soon as the wizard window closes.
            aplicacion = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            ventana = CrearVentana();
        }
        catch (Exception error)
        {
            // The state does not exist yet, so the message is stored without masking.
            MotivoCaida = error.Message;
            NL("No se pudo abrir la ventana del asistente; sigo en modo consola. " + error.Message);
            return null;
        }

        EstadoAsistente estado = new();
        // The lambda reads estado only when it runs, so secrets captured by later screens are
        // masked too.
        void Registrar(string texto) => NL(estado.Ocultar(texto));

        aplicacion.DispatcherUnhandledException += (_, e) =>
        {
            Registrar(e.Exception.ToString());
            string texto = estado.Ocultar($"Error inesperado: {e.Exception.Message}\nRegistro: {registro.Ruta}");
            // Si la ventana ya está cargada, el mensaje debe ser modal a ella: un
            // MessageBox global queda detrás de la ventana.
            if (ventana.IsLoaded)
            {
                MessageBox.Show(ventana, texto, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(texto, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Marking the exception as handled keeps the message loop and the window alive after
            // the message box.
            e.Handled = true;
        };

        RutasPaquete? paquete = null;
        string? avisoPaquete = null;
        try
        {
            // Only ErrorInstalacion is caught here; any other exception from reading the package
            // leaves Ejecutar.
            paquete = RutasPaquete.Desde(raiz, version);
        }
        catch (ErrorInstalacion error)
        {
            // Sin paquete el asistente se abre igual y muestra el aviso.
            avisoPaquete = error.Message;
        }

        AsistenteViewModel vm;
        try
        {
            ServiciosVentanaWpf ui = new(ventana);
            SistemaWindows sistema = new();
            IisAppcmd iis = new();
            SqlAdminXmlAgent sql = new();
            RegistroAplicacion registroDesinstalacion = RegistroAplicacion.Predeterminado(sistema);
            // Without a package, ejecucion stays null and the factory passes null to the screens
            // that take it. The fourth constructor slot is the one the uninstall window fills with
            // EjecucionDesinstalacion, so it is null here.
            ServiciosEjecucion? ejecucion = paquete is null ? null : new ServiciosEjecucion(
                new EjecucionInstalacion(sistema, iis, sql, paquete, ServicioActualizacion.Predeterminado(sistema, paquete), registroDesinstalacion),
                new EjecucionActualizacion(sistema, iis, sql, paquete, ServicioActualizacion.Predeterminado(sistema, paquete), registroDesinstalacion),
                new EjecucionRestablecimiento(sistema, sql),
                null,
                new EjecucionCorreccionLlave(sistema, iis, sql, ServicioActualizacion.Predeterminado(sistema, paquete)));

            // Uses the package's version text when there is one; otherwise it uses the running
            // version as major.minor.build. A version with only two parts makes ToString(3) throw,
            // and the catch below then turns the run into console mode.
            string versionTexto = paquete?.VersionTexto ?? version.ToString(3);
            FabricaPantallas fabrica = new(
                estado, sistema, iis, sql, paquete, ejecucion, ui, Registrar,
                ValidacionInstalacion.CarpetaPorDefecto("PelterioXmlAgent"),
                registro.Ruta, versionTexto);
            vm = new(estado, fabrica, ui, Registrar, versionTexto, avisoPaquete, Pantalla.Bienvenida);
            ventana.DataContext = vm;
            vm.Cerrar += ventana.Close;
            // Closing asks the view model first and cancels the close when IntentarCerrar returns
            // false. Cerrar lets the view model close the window itself.
            ventana.Closing += (_, e) => e.Cancel = !vm.IntentarCerrar();
        }
        catch (Exception error)
        {
            MotivoCaida = estado.Ocultar(error.Message);
            Registrar($"No se pudo preparar el asistente; sigo en modo consola. {error}");
            return null;
        }

        try
        {
            // Blocks until the window closes. Errors that the dispatcher handler marks as handled
            // never reach this catch.
            aplicacion.Run(ventana);
        }
        catch (Exception error)
        {
            Registrar($"La ventana del asistente falló: {error}");
            // If the window never finished loading, the run falls back to console mode like the
            // earlier failures. Once it has loaded, a failure ends with the view model's code or
            // 1.
            if (!ventana.IsLoaded)
            {
                MotivoCaida = estado.Ocultar(error.Message);
                return null;
            }

            return vm.CodigoSalida ?? 1;
        }

        return vm.CodigoSalida ?? 0;
    }

    /// <summary>
    /// El asistente abierto para quitar una instalación. El mismo molde que
    /// <see cref="Ejecutar"/>, sin paquete: el recorrido empieza en la pantalla Desinstalar.
    /// </summary>
    public static int? EjecutarDesinstalacion(Infraestructura.Registro registro, string sitio, Version version)
    {
        void RegistrarLinea(string texto) => registro.Linea(texto);

        Application aplicacion;
        VentanaAsistente ventana;
        try
        {
            aplicacion = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            ventana = CrearVentana();
        }
        catch (Exception error)
        {
            // Unlike the install path there is no console fallback here: the error is shown in a
            // message box and the exit code is 1.
            MotivoCaida = error.Message;
            RegistrarLinea("No se pudo abrir la ventana de desinstalación. " + error.Message);
            MessageBox.Show(
                "No se pudo abrir la ventana de desinstalación.\n" + error.Message +
                "\nRegistro: " + registro.Ruta,
                "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        // Setting Accion before any screen exists makes NavegadorAsistente.Secuencia return the
        // fixed Desinstalar, Instalando, Listo route.
        EstadoAsistente estado = new() { Accion = AccionAsistente.Desinstalar };
        string versionTexto = version.ToString(3);
        void Registrar(string texto) => RegistrarLinea(estado.Ocultar(texto));

        aplicacion.DispatcherUnhandledException += (_, e) =>
        {
            Registrar(e.Exception.ToString());
            string texto = estado.Ocultar($"Error inesperado: {e.Exception.Message}\nRegistro: {registro.Ruta}");
            if (ventana.IsLoaded)
            {
                MessageBox.Show(ventana, texto, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(texto, "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            e.Handled = true;
        };

        SistemaWindows sistema = new();
        IisAppcmd iis = new();
        SqlAdminXmlAgent sql = new();
        RegistroDesinstalacionWindows registroDesinstalacion = new();
        EjecucionDesinstalacion ejecucion = new(sistema, iis, sql, registroDesinstalacion, UbicacionesDesinstalacion.Defecto);

        // La lectura de lo instalado se espera aquí, en el momento de abrir.
        string? avisoLectura = null;
        try
        {
            // Reads the installed site synchronously, before the message loop starts. A failure
            // does not stop the wizard; it becomes the warning passed to the view model.
            estado.Desinstalacion = ejecucion.PrepararAsync(sitio).GetAwaiter().GetResult();
        }
        catch (Exception leyendo)
        {
            avisoLectura = estado.Ocultar($"No pude leer la instalación de {sitio}: {leyendo.Message}");
        }

        AsistenteViewModel vm;
        try
        {
            ServiciosVentanaWpf ui = new(ventana);
            // Only the uninstall slot is filled; the other execution services are null.
            ServiciosEjecucion servicios = new(null, null, null, ejecucion, null);
            FabricaPantallas fabrica = new(
                estado, sistema, iis, sql, paquete: null, servicios, ui, Registrar,
                ValidacionInstalacion.CarpetaPorDefecto("PelterioXmlAgent"),
                registro.Ruta, versionTexto);
            // The route starts on the Desinstalar screen instead of Bienvenida.
            vm = new(estado, fabrica, ui, Registrar, versionTexto, avisoLectura, Pantalla.Desinstalar);
            ventana.DataContext = vm;
            vm.Cerrar += ventana.Close;
            ventana.Closing += (_, e) => e.Cancel = !vm.IntentarCerrar();
        }
        catch (Exception error)
        {
            MotivoCaida = estado.Ocultar(error.Message);
            Registrar($"No se pudo preparar la desinstalación. {error}");
            MessageBox.Show(
                "No se pudo preparar la desinstalación.\nRegistro: " + registro.Ruta,
                "Control Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        try
        {
            aplicacion.Run(ventana);
        }
        catch (Exception error)
        {
            Registrar($"La ventana de desinstalación falló: {error}");
            // Here a failure inside Run never falls back to console mode; it returns the view
            // model's code or 1.
            return vm.CodigoSalida ?? 1;
        }

        return vm.CodigoSalida ?? 0;
    }
}
