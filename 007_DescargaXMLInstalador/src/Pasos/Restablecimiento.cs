/*
 * Resets a user's password from the server console: EjecucionRestablecimiento reads the installed
 * configuration in the folder and names the user, this class asks for the new password until it
 * validates, and the change is written to the database with progress shown on the console.
 */
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Restablecer la contraseña de un usuario desde el servidor.</summary>
public sealed class Restablecimiento
{
    private readonly IConsola _c;
    private readonly EjecucionRestablecimiento _ejecucion;

    public Restablecimiento(IConsola consola, ISistema sistema, ISqlAdmin sql)
    {
        _c = consola;
        _ejecucion = new EjecucionRestablecimiento(sistema, sql);
    }

    /// <summary>Lee la configuración instalada, pide usuario y contraseña y actualiza la base.</summary>
    public async Task EjecutarAsync(string carpeta)
    {
        var plan = await _ejecucion.PrepararAsync(carpeta).ConfigureAwait(false);
        _c.Escribir("Usuario inicial: " + plan.Usuario);

        string password;
        // The loop ends only when ValidarPassword returns null for the pair; each rejection prints
        // the problem and asks for both entries again.
        while (true)
        {
            password = _c.PreguntarSecreto("Contraseña nueva");
            var confirmar = _c.PreguntarSecreto("Confírmala");
            var problema = Core.Servicios.ServicioUsuarios.ValidarPassword(password, confirmar);
            if (problema is null)
            {
                break;
            }
            _c.Error(problema);
        }
        await _ejecucion.CambiarAsync(plan, password, new ProgresoConsola(_c)).ConfigureAwait(false);
    }
}
