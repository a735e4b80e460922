using DescargaXML.Core.Instalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>
/// Restablecer la contraseña del usuario inicial (protegido) con la configuración instalada, sin consola.
/// </summary>
public sealed class EjecucionRestablecimiento(ISistema sistema, ISqlAdmin sql)
{
    /// <summary>Lee instalacion.json, arma la cadena con la llave del servidor y busca al usuario protegido.</summary>
    public async Task<PlanRestablecimiento> PrepararAsync(string carpeta)
    {
        var config = ConfiguracionInstalacion.Leer(Path.Combine(carpeta, ConfiguracionInstalacion.NombreArchivo));
        string cadena;
        try
        {
            cadena = config.ArmarConexiones(LlaveMaestra.Existente(sistema)).AppDb;
        }
        catch (InvalidOperationException e)
        {
            throw new ErrorInstalacion(e.Message);
        }

        var usuario = await sql.UsuarioProtegidoAsync(cadena)
            ?? throw new ErrorInstalacion("La base no tiene usuario inicial (protegido); no hay contraseña que restablecer. Corre Instalar.exe y elige Reparar para crearlo.");
        return new PlanRestablecimiento(cadena, usuario, config.Puerto);
    }

    /// <summary>Cambia la contraseña; el servicio de usuarios la valida otra vez y cierra sus sesiones.</summary>
    public async Task CambiarAsync(PlanRestablecimiento plan, string password, IProgress<AvanceInstalacion> p)
    {
        p.Report(AvanceInstalacion.Info($"Cambiando la contraseña de '{plan.Usuario}'…", 0));
        var error = await sql.RestablecerPasswordProtegidoAsync(plan.CadenaApp, password);
        if (error is not null)
            throw new ErrorInstalacion("No pude cambiar la contraseña: " + error);
        p.Report(AvanceInstalacion.Info($"La contraseña de '{plan.Usuario}' cambió. Entra en http://localhost:{plan.Puerto}/Login."));
    }
}
