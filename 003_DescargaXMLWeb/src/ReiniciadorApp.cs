using Microsoft.Extensions.Hosting;

namespace DescargaXML.Web;

public sealed class ReiniciadorApp : IReiniciadorApp
{
    private readonly IHostApplicationLifetime _vida;

    public ReiniciadorApp(IHostApplicationLifetime vida)
    {
        _vida = vida;
    }

    public void Programar()
    {
        // Not awaited, so Programar returns immediately and the current request can finish.
        _ = Task.Run(async () =>
        {
            // Dos segundos para devolver la respuesta HTTP antes de detener la aplicación.
            await Task.Delay(TimeSpan.FromSeconds(2));
            _vida.StopApplication();
        });
    }
}
