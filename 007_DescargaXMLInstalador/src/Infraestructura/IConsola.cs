namespace DescargaXML.Instalador.Infraestructura;

/// <summary>Lo único que el asistente toca de la consola. Memoria en las pruebas.</summary>
public interface IConsola
{
    void Escribir(string texto="");
    void Aviso(string texto);
    void Error(string texto);
    /// <summary>
    /// Unlike Escribir, this text is shown but not recorded.
    /// </summary>
    void EscribirSinRegistrar(string texto);
    string Preguntar(string pregunta,string? porDefecto=null);
    /// <summary>Lo que se responde sin que se vea en la pantalla.</summary>
    string PreguntarSecreto(string pregunta);
    /// <summary>
    /// porDefecto is the answer taken when the user just presses Enter.
    /// </summary>
    bool Confirmar(string pregunta,bool porDefecto);
    int Elegir(string pregunta,IReadOnlyList<string> opciones);
}
