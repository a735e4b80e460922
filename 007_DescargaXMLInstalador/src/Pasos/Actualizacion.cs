/*
 * Runs the console update mode. It asks EjecucionActualizacion for a plan built from the site
 * folder, shows the installed and package versions, and passes on any warning about the original
 * key. It then needs the user's confirmation before handing that same plan back to
 * EjecucionActualizacion for the real work. Declining either prompt throws InstalacionCancelada
 * before anything runs.
 */
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>
/// Modo Actualización en consola: muestra las versiones, pide confirmación y deja
/// el trabajo a EjecucionActualizacion.
/// </summary>
public sealed class Actualizacion
{
    private readonly IConsola _c;
    private readonly RutasPaquete _paquete;
    private readonly EjecucionActualizacion _ejecucion;

    public Actualizacion(IConsola consola, ISistema sistema, IIis iis, ISqlAdmin sql, RutasPaquete paquete, ServicioActualizacion actualizador, RegistroAplicacion registro)
    {
        _c = consola; _paquete = paquete;
        _ejecucion = new EjecucionActualizacion(sistema, iis, sql, paquete, actualizador, registro);
    }

    public async Task EjecutarAsync(string carpeta)
    {
        // The plan is prepared before any prompt, so the versions and connections shown are the
        // ones that are later executed. The second argument is passed as null here.
        var plan = _ejecucion.Preparar(carpeta, null);
        _c.Escribir($"Versión instalada: {plan.Instalada.ToString(3)}. Versión del paquete: {_paquete.VersionTexto}.");

        var aviso = await _ejecucion.AvisoLlaveOriginalAsync(plan.Conexiones.AppDb);
        if (aviso != null)
            _c.Aviso(aviso);

        // An older package needs an extra confirmation that defaults to no. The general prompt
        // below defaults to yes.
        if (plan.PaqueteMasViejo &&
            !_c.Confirmar("El paquete es más viejo que lo instalado. ¿Instalarlo de todos modos?", false))
            throw new InstalacionCancelada("Actualización cancelada; no se cambió nada.");

        if (!_c.Confirmar("¿Actualizar Control Agent? El sitio se detiene unos minutos.", true))
            throw new InstalacionCancelada("Actualización cancelada; no se cambió nada.");

        await _ejecucion.EjecutarAsync(plan, new ProgresoConsola(_c));
    }
}
