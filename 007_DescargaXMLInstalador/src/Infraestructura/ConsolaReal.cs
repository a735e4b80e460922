namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// La consola de verdad: pinta con color, pregunta y lee las claves sin
/// mostrarlas.
///
/// La entrada, la salida y la lectura oculta llegan como parámetros, para
/// poder probar el asistente sin una consola real. Todo lo que se muestra
/// queda también en el registro, salvo las claves.
/// </summary>
public sealed class ConsolaReal(Registro registro, TextReader entrada, TextWriter salida, Func<string> leerSecreto)
    : IConsola
{
    /// <summary>El uso normal: la consola del proceso y la lectura oculta del teclado.</summary>
    public ConsolaReal(Registro registro)
        : this(registro, Console.In, Console.Out, LeerOculto) { }

    public void Escribir(string texto = "")
    {
        salida.WriteLine(texto);
        registro.Linea(texto);
    }

    public void Error(string texto) => ConColor(ConsoleColor.Red, "ERROR: " + texto);

    public void Aviso(string texto) => ConColor(ConsoleColor.Yellow, "AVISO: " + texto);

    // Se muestra en pantalla sin pasar por el registro.
    public void EscribirSinRegistrar(string texto) => salida.WriteLine(texto);

    public string Preguntar(string pregunta, string? porDefecto = null)
    {
        // The default is shown in brackets so the user knows an empty Enter accepts it.
        salida.Write(porDefecto is null ? pregunta + ": " : $"{pregunta} [{porDefecto}]: ");
        // End of input (null) counts as an empty answer, so it takes the default when there is
        // one.
        var respuesta = (entrada.ReadLine() ?? string.Empty).Trim();
        if (respuesta.Length == 0 && porDefecto is not null)
            respuesta = porDefecto;
        // Logs the final answer, including a substituted default; anything that must stay out of
        // the log goes through PreguntarSecreto.
        registro.Linea($"{pregunta} -> {respuesta}");
        return respuesta;
    }

    public string PreguntarSecreto(string pregunta)
    {
        salida.Write(pregunta + ": ");
        var secreto = leerSecreto();
        // The hidden read echoes nothing, not even Enter, so this moves to the next line.
        salida.WriteLine();
        // Only a placeholder reaches the log, never the typed text.
        registro.Linea($"{pregunta} -> (oculto)");
        return secreto;
    }

    public bool Confirmar(string pregunta, bool porDefecto)
    {
        while (true)
        {
            // Lowercased first, so "S" or "SI" also count. An empty answer becomes the default and
            // ends the loop.
            var respuesta = Preguntar(pregunta + " (s/n)", porDefecto ? "s" : "n").ToLowerInvariant();
            if (respuesta is "s" or "si" or "sí")
                return true;
            if (respuesta is "n" or "no")
                return false;
            salida.WriteLine("Contesta s o n.");
        }
    }

    public int Elegir(string pregunta, IReadOnlyList<string> opciones)
    {
        salida.WriteLine(pregunta);
        for (var i = 0; i < opciones.Count; i++)
            salida.WriteLine($"  {i + 1}. {opciones[i]}");
        while (true)
        {
            // Options are shown from 1 but the index returned starts at 0: choosing 2 returns 1.
            // An empty answer picks the first option.
            if (int.TryParse(Preguntar("Elige un número", porDefecto: "1"), out var n)
                && n >= 1 && n <= opciones.Count)
                return n - 1;
            salida.WriteLine($"Escribe un número del 1 al {opciones.Count}.");
        }
    }

    private void ConColor(ConsoleColor color, string texto)
    {
        // Color is set on the process console even when salida is another writer, then restored.
        var anterior = Console.ForegroundColor;
        Console.ForegroundColor = color;
        salida.WriteLine(texto);
        Console.ForegroundColor = anterior;
        registro.Linea(texto);
    }

    /// <summary>
    /// Lee lo que se teclea sin mostrarlo, hasta Enter. Retroceso borra el
    /// último carácter; las demás teclas de control se ignoran.
    /// </summary>
    private static string LeerOculto()
    {
        var b = new System.Text.StringBuilder();
        while (true)
        {
            // Passing true keeps the key from being echoed.
            var tecla = Console.ReadKey(true);
            if (tecla.Key == ConsoleKey.Enter)
                return b.ToString();
            if (tecla.Key == ConsoleKey.Backspace)
            {
                if (b.Length > 0)
                    b.Length--;
            }
            else if (!char.IsControl(tecla.KeyChar))
            {
                b.Append(tecla.KeyChar);
            }
        }
    }
}
