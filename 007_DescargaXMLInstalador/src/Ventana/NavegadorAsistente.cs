/*
 * Works out the ordered list of screens for each wizard action. From that list it gives the next
 * and previous screen, the title shown for a screen and the phases of the progress bar. Nothing
 * here holds state: callers pass the sequence back in, so the same inputs always give the same
 * route.
 */
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// El recorrido del asistente y su texto. Es código puro a propósito, igual que
/// <see cref="ProgresoAsistente"/>: la secuencia y los títulos se pueden comprobar
/// sin levantar una ventana.
/// </summary>
public static class NavegadorAsistente
{
    /// <summary>El recorrido de cada acción.</summary>
    public static IReadOnlyList<Pantalla> Secuencia(AccionAsistente accion, bool faltaUsuarioInicial, bool llaveNueva, bool pideLlave = false)
    {
        // Uninstall skips the welcome screen and has a fixed route of three screens.
        if (accion is AccionAsistente.Desinstalar)
        {
            return [Pantalla.Desinstalar, Pantalla.Instalando, Pantalla.Listo];
        }

        // Every other action opens on Bienvenida and, after the switch, ends on Listo. An action
        // with no case below gets just those two screens.
        List<Pantalla> secuencia = new() { Pantalla.Bienvenida };

        switch (accion)
        {
            case AccionAsistente.Instalar:
                secuencia.AddRange([Pantalla.Requisitos, Pantalla.Sitio, Pantalla.SqlServer]);
                // Example: Instalar with pideLlave true and llaveNueva false gives Bienvenida,
                // Requisitos, Sitio, SqlServer, LlaveExistente, Add, UsuarioInicial, Resumen,
                // Instalando, Listo, which is ten screens. With both flags false it gives nine.
                if (pideLlave)
                {
                    secuencia.Add(Pantalla.LlaveExistente);
                }

                secuencia.AddRange([Pantalla.Add, Pantalla.UsuarioInicial, Pantalla.Resumen, Pantalla.Instalando]);
                if (llaveNueva)
                {
                    // The generated key's screen is placed after the execution screen and before
                    // Listo.
                    secuencia.Add(Pantalla.LlaveMaestra);
                }

                break;
            case AccionAsistente.Actualizar:
                secuencia.AddRange([Pantalla.Resumen, Pantalla.Instalando]);
                break;
            case AccionAsistente.Reparar:
                secuencia.Add(Pantalla.Requisitos);
                if (faltaUsuarioInicial)
                {
                    secuencia.Add(Pantalla.UsuarioInicial);
                }

                secuencia.AddRange([Pantalla.Resumen, Pantalla.Instalando]);
                break;
            case AccionAsistente.Restablecer:
                secuencia.AddRange([Pantalla.UsuarioInicial, Pantalla.Instalando]);
                break;
            case AccionAsistente.CorregirLlave:
                secuencia.AddRange([Pantalla.LlaveExistente, Pantalla.Resumen, Pantalla.Instalando]);
                break;
        }

        secuencia.Add(Pantalla.Listo);
        return secuencia;
    }

    /// <summary>
    /// Returns null when actual is the last screen or is not in the sequence at all. Pantalla.Error
    /// is one such screen, since no route built by Secuencia contains it.
    /// </summary>
    public static Pantalla? Siguiente(IReadOnlyList<Pantalla> secuencia, Pantalla actual)
    {
        int posicion = IndiceDe(secuencia, actual);
        return posicion >= 0 && posicion + 1 < secuencia.Count ? secuencia[posicion + 1] : null;
    }

    /// <summary>
    /// De Instalando no se regresa: instalar dos veces la misma carpeta no es deshacer sino
    /// ensuciarse, y de lo que viene después tampoco.
    /// </summary>
    public static Pantalla? Anterior(IReadOnlyList<Pantalla> secuencia, Pantalla actual)
    {
        // These screens never offer a way back, whatever their position. For the rest, the first
        // screen of the route also returns null.
        if (actual is Pantalla.Instalando or Pantalla.LlaveMaestra or Pantalla.Listo or Pantalla.Error or Pantalla.Desinstalar)
        {
            return null;
        }

        int posicion = IndiceDe(secuencia, actual);
        return posicion > 0 ? secuencia[posicion - 1] : null;
    }

    /// <summary>
    /// Only UsuarioInicial and Instalando change their title with the action. Any screen without an
    /// arm, Pantalla.Error among them, gets "No se pudo terminar".
    /// </summary>
    public static string Titulo(Pantalla pantalla, AccionAsistente accion) => pantalla switch
    {
        Pantalla.Bienvenida => "Bienvenida",
        Pantalla.Requisitos => "Requisitos",
        Pantalla.Sitio => "Sitio",
        Pantalla.SqlServer => "SQL Server",
        Pantalla.LlaveExistente => "Llave maestra de la base",
        Pantalla.Add => "ADD",
        Pantalla.UsuarioInicial => accion == AccionAsistente.Restablecer ? "Contraseña nueva" : "Usuario inicial",
        Pantalla.Resumen => "Resumen",
        Pantalla.Instalando => accion switch
        {
            AccionAsistente.Actualizar => "Actualizando",
            AccionAsistente.Reparar => "Reparando",
            AccionAsistente.Restablecer => "Cambiando la contraseña",
            AccionAsistente.CorregirLlave => "Corrigiendo la llave",
            AccionAsistente.Desinstalar => "Desinstalando",
            _ => "Instalando",
        },
        Pantalla.LlaveMaestra => "Llave maestra",
        Pantalla.Listo => "Listo",
        Pantalla.Desinstalar => "Desinstalar",
        _ => "No se pudo terminar",
    };

    /// <summary>Las fases de la barra van por acción, no por secuencia.</summary>
    public static IReadOnlyList<string> Fases(AccionAsistente accion) => accion switch
    {
        AccionAsistente.Actualizar => FasesEjecucion.Actualizar,
        AccionAsistente.Restablecer => FasesEjecucion.Restablecer,
        AccionAsistente.CorregirLlave => FasesEjecucion.CorregirLlave,
        AccionAsistente.Desinstalar => FasesEjecucion.Desinstalar,
        _ => FasesEjecucion.Instalar,
    };

    /// <summary>
    /// Does a linear search and returns the first position of the screen, or -1 when it is absent.
    /// Each screen appears at most once in the routes that Secuencia builds.
    /// </summary>
    private static int IndiceDe(IReadOnlyList<Pantalla> secuencia, Pantalla pantalla)
    {
        for (int i = 0; i < secuencia.Count; i++)
        {
            if (secuencia[i] == pantalla)
            {
                return i;
            }
        }

        return -1;
    }
}
