/*
 * Keeps the saved HTTP port in instalacion.json, and in the updater's actualizador.json, in step
 * with the port the IIS site actually uses. Alinear reads the site's HTTP bindings through
 * ISistemaCertificados and lets DecisionPuertoHttp pick a port. If the read throws or no port is
 * picked, nothing is written and the saved port is returned. Otherwise each file whose port
 * differs is rewritten, except in diagnostic mode, which only reports. The two files are checked
 * separately, so the updater file can be corrected even when instalacion.json already matches.
 */
using DescargaXML.Certificados.Infraestructura;
using DescargaXML.Certificados.Logica;
using DescargaXML.Core.Instalacion;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace DescargaXML.Certificados.Ciclo;

/// <summary>
/// Alinea el puerto HTTP del host, y del Agente que se reinicia detrás,
/// contra lo que IIS sirve de verdad. Un servidor cayó en falso
/// porque instalacion.json y actualizador.json se habían quedado en un puerto
/// que IIS ya no usaba.
///
/// Si IIS no responde no se mueve nada.
/// </summary>
public sealed class AlineacionPuertoHttp
{
    private readonly ISistemaCertificados _sistema;
    private readonly string _sitio;
    /// <summary>
    /// Site folder of this Agent; actualizador.json is touched only when its own site folder
    /// resolves to this same path.
    /// </summary>
    private readonly string _carpetaSitio;
    private readonly string _raizActualizador;
    private readonly Action<string> _informar;

    public AlineacionPuertoHttp(
        ISistemaCertificados sistema,
        string sitio,
        string carpetaSitio,
        string raizActualizador,
        Action<string> informar)
    {
        _sistema = sistema;
        _sitio = sitio;
        _carpetaSitio = carpetaSitio;
        _raizActualizador = raizActualizador;
        _informar = informar;
    }

    /// <returns>El puerto HTTP que de verdad responde, o el guardado si no se
    /// pudo deducir.</returns>
    public int Alinear(
        ConfiguracionInstalacion instalacion,
        string rutaInstalacion,
        bool soloDiagnostico)
    {
        var guardado = instalacion.Puerto;

        int? elegido;
        try
        {
            // An exception from the bindings read (for example the process not starting or timing
            // out) lands in the catch below, while a failed appcmd call arrives as an empty list.
            elegido = DecisionPuertoHttp.Elegir(guardado,
                _sistema.BindingsHttp(_sitio));
        }
        catch (Exception ex)
        {
            _informar($"No pude leer los enlaces de IIS ({ex.GetType().Name}); " +
                $"no cambio el puerto guardado ({guardado}).");
            return guardado;
        }
        // A null pick means no port could be chosen, so the saved value stays in effect.
        if (elegido is null)
        {
            _informar($"Ningún enlace HTTP del sitio {_sitio} responde en " +
                $"localhost; no cambio el puerto guardado ({guardado}).");
            return guardado;
        }
        var puerto = elegido.Value;

        if (soloDiagnostico)
        {
            _informar($"Puerto HTTP: {puerto}.");
        }

        // Records whether any file would change, so the diagnostic note below only appears when
        // there was something to write.
        var cambio = false;

        if (puerto != guardado)
        {
            cambio = true;
            _informar($"El puerto HTTP guardado era {guardado}; IIS está en {puerto}.");
            if (!soloDiagnostico)
            {
                EscribirInstalacion(instalacion, rutaInstalacion, puerto);
            }
        }

        // Runs even when instalacion.json already matched; e.g. saved 8080 and IIS on 8080, but
        // actualizador.json on 80, still gets corrected.
        cambio |= AlinearActualizador(puerto, soloDiagnostico);

        if (soloDiagnostico && cambio)
        {
            _informar("Diagnóstico: no escribo ningún archivo.");
        }
        return puerto;
    }

    private void EscribirInstalacion(ConfiguracionInstalacion instalacion,
        string rutaInstalacion, int puerto)
    {
        try
        {
            // The in-memory object carries the new port even if Guardar throws, and Alinear still
            // returns the new port.
            instalacion.Puerto = puerto;
            instalacion.Guardar(rutaInstalacion);
        }
        catch (Exception ex)
        {
            _informar($"No pude escribir instalacion.json ({ex.GetType().Name}); " +
                "lo intento en la siguiente corrida.");
        }
    }

    /// <summary>
    /// Returns true when the updater file belongs to this site folder and holds a different port,
    /// whether or not the write then succeeds. A missing file returns false without a message.
    /// </summary>
    private bool AlinearActualizador(int puerto, bool soloDiagnostico)
    {
        var ruta = new RutasActualizador(_raizActualizador).ActualizadorJson;
        if (!File.Exists(ruta))
        {
            return false;
        }

        ConfiguracionActualizador configuracion;
        try
        {
            configuracion = ConfiguracionActualizador.Leer(ruta);
        }
        catch (Exception ex)
        {
            _informar($"No pude leer actualizador.json ({ex.GetType().Name}); " +
                "no lo alineo.");
            return false;
        }

        // Solo se toca si el actualizador es de este mismo Agente.
        if (!MismaCarpeta(configuracion.CarpetaSitio, _carpetaSitio)
            || configuracion.Puerto == puerto)
        {
            return false;
        }

        _informar($"El puerto de actualizador.json era {configuracion.Puerto}; " +
            $"IIS está en {puerto}.");
        if (soloDiagnostico)
        {
            return true;
        }

        try
        {
            // Writes a copy with only Puerto replaced; every other setting is kept as it was read.
            ArchivoJson.Escribir(ruta, configuracion with { Puerto = puerto });
        }
        catch (Exception ex)
        {
            _informar($"No pude escribir actualizador.json ({ex.GetType().Name}); " +
                "lo intento en la siguiente corrida.");
        }
        return true;
    }

    /// <summary>
    /// Compares full paths with trailing separators removed, ignoring case: "C:\Sitios\Agente\" and
    /// "c:/sitios/agente" match. An invalid or null path throws an ArgumentException, or its
    /// subclass ArgumentNullException, and counts as different.
    /// </summary>
    private static bool MismaCarpeta(string a, string b)
    {
        static string Norm(string ruta) =>
            Path.GetFullPath(ruta).TrimEnd('\\', '/');

        try
        {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
