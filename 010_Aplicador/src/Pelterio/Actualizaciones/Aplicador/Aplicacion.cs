/*
 * Reads the updater configuration from the data root, builds the machine effects from it, loads
 * the plan and either runs it or resumes it. Any exception becomes a reverted result, so a result
 * is always built before the finally block runs. The finally block writes resultado.json and then
 * tries to start the updater service. Both steps catch their own errors, so one failing doesn't
 * stop the other.
 */
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Aplicador;

public static class Aplicacion
{
    /// <summary>
    /// Compone y ejecuta el aplicador. Falla siempre de forma controlada: un aplicador
    /// que no puede escribir su resultado deja al Actualizador piloteando a ciegas.
    /// Al final inicia siempre el servicio del Actualizador.
    /// </summary>
    public static async Task<int> EjecutarAsync(
        ArgumentosAplicador argumentos,
        Func<ConfiguracionActualizador, Efectos> crearEfectos,
        TimeProvider reloj,
        CancellationToken ct = default)
    {
        var rutas = new RutasActualizador(argumentos.RaizDatos);
        // These locals are declared outside the try so catch and finally can see how far execution
        // got. A null plan yields version "desconocida" and no backup folder. Null efectos make
        // IniciarServicio build its own.
        ConfiguracionActualizador? config = null;
        Efectos? efectos = null;
        PlanAplicacion? plan = null;
        ResultadoAplicacion? resultado = null;

        try
        {
            config = ConfiguracionActualizador.Leer(rutas.ActualizadorJson);
            efectos = crearEfectos(config);

            // A null from ArchivoJson.Leer becomes a FileNotFoundException, so a missing plan
            // takes the catch path and is classified as "reemplazo".
            var planLeido = ArchivoJson.Leer<PlanAplicacion>(argumentos.Plan)
                ?? throw new FileNotFoundException("Falta el plan de aplicación.", argumentos.Plan);
            plan = planLeido;

            var ejecutor = new EjecutorPlan(config, argumentos.RaizDatos, efectos, reloj);
            // Either source can request a resume. A plan with Reanudar true runs ReanudarAsync
            // even without --reanudar.
            resultado = argumentos.Reanudar || plan.Reanudar
                ? await ejecutor.ReanudarAsync(plan, ct)
                : await ejecutor.EjecutarAsync(plan, ct);
        }
        catch (Exception ex)
        {
            // Only InvalidDataException maps to "archivo-corrupto". A bad config read, a missing
            // plan or a cancellation are all reported as "reemplazo".
            var naturaleza = ex is InvalidDataException ? "archivo-corrupto" : "reemplazo";
            resultado = new ResultadoAplicacion(
                plan?.Version ?? "desconocida",
                Cliente.Http.EstadoReporte.Revertida,
                CodigosReporte.Mensaje(naturaleza),
                null,
                plan is null ? null : rutas.CarpetaRespaldos(plan.Version),
                reloj.GetUtcNow(),
                "El Aplicador no pudo terminar: " + ex.Message);
        }
        finally
        {
            if (resultado is not null)
            {
                EscribirResultado(rutas, resultado);
            }

            // The service is started whether the run succeeded or failed. If the config was never
            // read, a hard-coded service name is used.
            IniciarServicio(efectos, crearEfectos, config?.NombreServicio ?? "PelterioControlAgent Actualizador");
        }

        // Exit code 0 only when the result is Aplicada. Every other outcome exits with 1.
        return resultado?.Estado == Cliente.Http.EstadoReporte.Aplicada ? 0 : 1;
    }

    /// <summary>
    /// Write errors are only logged to stderr, so the service start in the finally block still
    /// runs.
    /// </summary>
    private static void EscribirResultado(RutasActualizador rutas, ResultadoAplicacion resultado)
    {
        try
        {
            ArchivoJson.Escribir(rutas.ResultadoJson, resultado);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("No se pudo escribir resultado.json: " + ex.Message);
        }
    }

    private static void IniciarServicio(Efectos? efectos, Func<ConfiguracionActualizador, Efectos> crearEfectos, string nombre)
    {
        try
        {
            // Efectos is still null when reading the config or creating the effects failed. It is
            // then built from a fixed fallback configuration only to reach Servicios. If
            // crearEfectos throws again, the catch below logs it.
            efectos ??= crearEfectos(new ConfiguracionActualizador(
                "",
                "",
                "",
                0,
                "",
                "C:\\Program Files\\PelterioControlAgent\\Actualizador\\servicio",
                "C:\\Program Files\\PelterioControlAgent\\Actualizador\\aplicador",
                "C:\\ProgramData\\XMLAgent\\navegador",
                "PelterioControlAgent Actualizador",
                "C:\\Program Files\\PelterioControlAgent\\Certificados"));
            efectos.Servicios.Iniciar(nombre);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("No se pudo iniciar el servicio " + nombre + ": " + ex.Message);
        }
    }
}
