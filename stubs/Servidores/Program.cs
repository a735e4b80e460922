// Stand-in: one local server for the outside hosts the product calls, each under its own paths:
// - the licence and update server (`Licenciamiento:UrlServidor`): licence calls are always refused; update
//   calls answer from a folder of versions and record approvals and reports (LicenciasYActualizaciones.cs);
// - DALRIREN's HTTP front (`Dalriren:BaseUrl` = <this>/dalriren): login, add document, status, CFDI exists
//   (Dalriren.cs);
// - the SAT mass-download web services (`DescargaMasiva:UrlBase`): authenticate, request, verify, download
//   a zip of the XML files of a folder (Sat.cs).
// Settings: --urls (default http://127.0.0.1:5090), --Carpeta <folder> (versions/, sat/ and the records).
using Servidores;

var app = ServidoresLocales.Crear(args);
app.Run();

namespace Servidores
{
    public static class ServidoresLocales
    {
        public static WebApplication Crear(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null)
                builder.WebHost.UseUrls("http://127.0.0.1:5090");
            var carpeta = Path.GetFullPath(builder.Configuration["Carpeta"] ?? Path.Combine(AppContext.BaseDirectory, "datos"));
            Directory.CreateDirectory(carpeta);

            var app = builder.Build();
            LicenciasYActualizaciones.Mapear(app, carpeta);
            Dalriren.Mapear(app);
            Sat.Mapear(app, Path.Combine(carpeta, "sat"));
            return app;
        }
    }
}
