/*
 * Runs the local servers once per test class on a free loopback port, with a temporary folder of
 * their own. Url stays empty until InitializeAsync has started them, and DisposeAsync removes the
 * folder afterwards.
 */
using Microsoft.AspNetCore.Builder;
using System.Net;
using System.Net.Sockets;

namespace DescargaXML.Tests.Externos;

/// <summary>The local stand-in servers (stubs/Servidores) on a free loopback port, with a folder of their own.</summary>
public sealed class ServidoresDePrueba : IAsyncLifetime
{
    private WebApplication? _app;

    public string Carpeta { get; } = Directory.CreateTempSubdirectory("servidores").FullName;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 makes the operating system pick a free port; the listener is then released so the
        // app can bind that port.
        using (var sonda = new TcpListener(IPAddress.Loopback, 0))
        {
            sonda.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)sonda.LocalEndpoint).Port}";
        }
        Directory.CreateDirectory(Path.Combine(Carpeta, "sat"));
        _app = Servidores.ServidoresLocales.Crear(["--urls", Url, "--Carpeta", Carpeta, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(Carpeta, recursive: true);
    }
}
