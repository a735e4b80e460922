namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Ajustes de texto para escribir el historial de un pendiente. Viven aquí, no en el
/// reconciliador, para que la aplicación –que guarda lo que el usuario escribe– use los mismos
/// límites que el sistema y ningún cambio quede a medias por rebasar un campo.
/// </summary>
public static class TextoPendiente
{
    /// <summary>
    /// Recorta un texto a un largo máximo conservando el inicio y dejando claro que se cortó.
    /// <para>
    /// El recorte debe verse como tal y no como un texto terminado.
    /// </para>
    /// </summary>
    public static string Recortar(string texto, int max)
    {
        if (texto.Length <= max)
        {
            return texto;
        }

        // The ellipsis takes one character, so the result is exactly max long. With max 500, 499
        // characters are kept plus "…". Max must be at least 1.
        return texto[..(max - 1)] + "…";
    }
}
