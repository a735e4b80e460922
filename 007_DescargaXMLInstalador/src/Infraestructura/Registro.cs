namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Bitácora en archivo: una línea por paso, con la fecha y hora en que se escribió.
/// </summary>
public sealed class Registro : IDisposable
{
    private readonly StreamWriter _escritor;
    private readonly object _candado = new();

    public Registro(string ruta)
    {
        Ruta = ruta;
        // Append keeps earlier runs; AutoFlush writes each line at once, so lines already logged
        // survive an abrupt exit.
        _escritor = new StreamWriter(ruta, append: true) { AutoFlush = true };
    }

    public string Ruta { get; }

    public void Linea(string texto)
    {
        lock (_candado)
            _escritor.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}");
    }

    public void Dispose()
    {
        lock (_candado) _escritor.Dispose();
    }
}
