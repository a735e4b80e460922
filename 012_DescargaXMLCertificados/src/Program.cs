using DescargaXML.Certificados.Ciclo;
using DescargaXML.Certificados.Infraestructura;
using DescargaXML.Certificados.Logica;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;
using Pelterio.Actualizaciones.Cliente.Equipo;

// La corre la tarea programada "Control Agent Certificados" (como SYSTEM, cada 5 minutos):
//   ControlAgent.Certificados.exe [--sitio <nombre>] [--diagnostico]
const string Uso = "Uso: ControlAgent.Certificados.exe [--sitio <nombre del sitio en IIS>] [--diagnostico]";

string? preferido = null;
var diagnostico = false;
for (var i = 0; i < args.Length; i++)
{
    if (string.Equals(args[i], "--diagnostico", StringComparison.OrdinalIgnoreCase))
        diagnostico = true;
    else if (string.Equals(args[i], "--sitio", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
        preferido = args[++i];
    else
    {
        Console.Error.WriteLine($"Argumento no reconocido: {args[i]}");
        Console.Error.WriteLine(Uso);
        return CodigosSalida.Argumentos;
    }
}

try
{
    var sistema = new SistemaCertificadosWindows();
    var sitio = SeleccionSitioIis.Elegir(preferido, sistema.SitiosConRuta(),
        ruta => File.Exists(Path.Combine(ruta, ConfiguracionInstalacion.NombreArchivo)));
    if (sitio?.Ruta is not { } carpetaSitio)
    {
        Console.Error.WriteLine(sitio is null
            ? $"No encuentro el sitio de IIS de Control Agent ({preferido ?? "sin --sitio"}): ninguno o más de uno tiene {ConfiguracionInstalacion.NombreArchivo}."
            : $"IIS no da la ruta física del sitio {sitio.Nombre}.");
        return CodigosSalida.Configuracion;
    }

    var rutaInstalacion = Path.Combine(carpetaSitio, ConfiguracionInstalacion.NombreArchivo);
    ConfiguracionInstalacion instalacion;
    ISecretProtector protector;
    string cadena;
    try
    {
        instalacion = ConfiguracionInstalacion.Leer(rutaInstalacion);
        var llave = Environment.GetEnvironmentVariable("DESCARGAXML_MASTER_KEY")
            ?? Environment.GetEnvironmentVariable("DESCARGAXML_MASTER_KEY", EnvironmentVariableTarget.Machine)
            ?? throw new InvalidOperationException("Falta la variable DESCARGAXML_MASTER_KEY (32 bytes en base64).");
        protector = new AesGcmSecretProtector(llave);
        cadena = instalacion.ArmarConexiones(protector).AppDb;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
        or InvalidOperationException or ArgumentException)
    {
        Console.Error.WriteLine(ex.Message);
        return CodigosSalida.Configuracion;
    }

    var opcionesDb = new DbContextOptionsBuilder<AppDbContext>().UsarSqlServerApp(cadena).Options;
    await using var db = new AppDbContext(opcionesDb);

    var puertoHttp = new AlineacionPuertoHttp(sistema, sitio.Nombre, carpetaSitio, RutasActualizador.RaizPorDefecto, Console.WriteLine)
        .Alinear(instalacion, rutaInstalacion, diagnostico);

    await new CicloCertificados(db, sistema, protector, TimeProvider.System,
            new OpcionesCiclo(sitio.Nombre, puertoHttp, diagnostico), Console.WriteLine)
        .EjecutarAsync();
    return CodigosSalida.Ok;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Error inesperado: {ex.GetType().Name}: {ex.Message}");
    return CodigosSalida.Inesperado;
}
