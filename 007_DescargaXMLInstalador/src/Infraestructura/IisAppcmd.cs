using System.Collections;
using System.IO;
using System.Xml.Linq;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Administra IIS con <c>appcmd</c>, la herramienta oficial que viene con el
/// servidor. No depende de ninguna biblioteca: el mismo comando corre en
/// cualquier versión de IIS que traiga <c>appcmd.exe</c>.
/// </summary>
public sealed class IisAppcmd : IIis
{
    /// <summary>
    /// Fixed path under the Windows folder. Readers and deletions return empty or do nothing when
    /// it is absent; create, stop and start do not check.
    /// </summary>
    private static readonly string Appcmd = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "System32", "inetsrv", "appcmd.exe");

    public IReadOnlyDictionary<int, string> PuertosDeSitios()
    {
        var puertos = new Dictionary<int, string>();
        if (!File.Exists(Appcmd)) return puertos; // sin IIS no hay sitios ni puertos

        var (codigo, xml) = Procesos.Ejecutar(Appcmd, ["list", "site", "/xml"]);
        if (codigo != 0) return puertos;
        return PuertosEnXml(xml);
    }

    /// <summary>Si ya hay un sitio o un <i>app pool</i> con ese nombre.</summary>
    public bool SitioOAppPoolExiste(string nombre) =>
        File.Exists(Appcmd) && (Existe("site", nombre) || Existe("apppool", nombre));

    /// <summary>Saca los puertos de la salida de <c>appcmd list site /xml</c>.</summary>
    public static IReadOnlyDictionary<int, string> PuertosEnXml(string xml)
    {
        var puertos = new Dictionary<int, string>();
        foreach (var sitio in XDocument.Parse(xml).Descendants("SITE"))
        {
            var nombre = (string?)sitio.Attribute("SITE.NAME");
            if (nombre is null) continue;

            // "bindings" trae varios enlaces separados por coma: http/*:80:, https/*:443:
            var enlaces = (string?)sitio.Attribute("bindings") ?? "";
            foreach (var enlace in enlaces.Split(','))
            {
                if (!enlace.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
                var partes = enlace.Split(':'); // protocolo, puerto, host
                // TryAdd keeps the first site found for a port; a later site on the same port is
                // not reported.
                if (partes.Length >= 2 && int.TryParse(partes[1], out var puerto))
                    puertos.TryAdd(puerto, nombre);
            }
        }
        return puertos;
    }

    /// <summary>
    /// Crea el grupo o ajusta uno existente. Un sitio de REST necesita un app pool "No
    /// Managed Code".
    /// </summary>
    public void CrearOActualizarAppPool(string nombre)
    {
        // set and add name the pool with different switches: /apppool.name for set, /name for add.
        var comando = Existe("apppool", nombre)
            ? new List<string> { "set", "apppool", $"/apppool.name:{nombre}" }
            : new List<string> { "add", "apppool", $"/name:{nombre}" };
        // The same settings go to a new or an existing pool; the empty runtime version is the No
        // Managed Code setting.
        comando.AddRange(
        [
            "/managedRuntimeVersion:",
            "/startMode:AlwaysRunning",
            // Un sitio que "descansa" se apaga solo, y el siguiente usuario recibe la
            // espera del arranque.
            "/processModel.idleTimeout:00:00:00",
            "/processModel.identityType:ApplicationPoolIdentity",
        ]);

        Exigir(comando, $"crear el app pool {nombre}");
    }

    public void CrearOActualizarSitio(string nombre, string appPool, string carpeta, int puerto)
    {
        var enlace = $"http/*:{puerto}:";
        if (!Existe("site", nombre))
        {
            Exigir(
                ["add", "site", $"/name:{nombre}", $"/physicalPath:{carpeta}", $"/bindings:{enlace}"],
                $"crear el sitio {nombre}");
        }
        else
        {
            // Cambiar de puerto o de carpeta no borra ni duplica el sitio: ajusta el que ya
            // existe.
            Exigir(
                ["set", "site", $"/site.name:{nombre}", $"/bindings:{enlace}"],
                $"ajustar el puerto del sitio {nombre}");
            // The name ending in "/" is the root virtual directory of the site's root application.
            Exigir(
                ["set", "vdir", $"/vdir.name:{nombre}/", $"/physicalPath:{carpeta}"],
                $"ajustar la carpeta del sitio {nombre}");
        }

        // Runs in both branches, so an existing site is also moved to the given pool.
        Exigir(
            ["set", "app", $"/app.name:{nombre}/", $"/applicationPool:{appPool}"],
            $"asignar el app pool al sitio {nombre}");
    }

    /// <summary>
    /// Detiene el app pool y espera —acotado— a que no le quede ningún proceso
    /// activo: mientras siga un <c>w3wp.exe</c> arriba del sitio, no se puede
    /// empezar a copiar.
    /// </summary>
    public void DetenerAppPool(string nombre)
    {
        // The exit code is ignored, so a pool that is already stopped does not abort; the loop
        // below is the real check.
        Procesos.Ejecutar(Appcmd, ["stop", "apppool", $"/apppool.name:{nombre}"]);

        // Polls every 2 s for up to 60 s, about 30 checks; the message below repeats 60 s, so
        // change both together.
        var limite = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < limite)
        {
            var (_, workers) = Procesos.Ejecutar(Appcmd, ["list", "wp", $"/apppool.name:{nombre}"]);
            if (string.IsNullOrWhiteSpace(workers)) return; // ya no queda ninguno
            Thread.Sleep(TimeSpan.FromSeconds(2));
        }

        throw new ErrorInstalacion(
            $"El app pool {nombre} no se detuvo en 60 s; no se copió nada. " +
            "Detenlo desde el Administrador de IIS y vuelve a correr el instalador.");
    }

    public void IniciarAppPool(string nombre) =>
        Procesos.Ejecutar(Appcmd, ["start", "apppool", $"/apppool.name:{nombre}"]);

    public void IniciarSitio(string nombre) =>
        Procesos.Ejecutar(Appcmd, ["start", "site", $"/site.name:{nombre}"]);

    public IReadOnlyDictionary<string, string> CarpetasDeSitios()
    {
        var carpetas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(Appcmd)) return carpetas;

        var (codigo, xml) = Procesos.Ejecutar(Appcmd, ["list", "vdir", "/xml"]);
        return codigo != 0 ? carpetas : CarpetasEnXml(xml);
    }

    /// <summary>
    /// Saca sitio → carpeta de la salida de <c>appcmd list vdir /xml</c>. Solo vale
    /// el directorio raíz (<c>SITIO/</c>): un directorio virtual es una app adentro
    /// del sitio y no controla su carpeta.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CarpetasEnXml(string xml)
    {
        var carpetas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in XDocument.Parse(xml).Descendants("VDIR"))
        {
            var nombre = (string?)dir.Attribute("VDIR.NAME");
            var fisica = (string?)dir.Attribute("physicalPath");
            // Keeps only names whose single "/" is last: "Default Web Site/" becomes "Default Web
            // Site"; "Default Web Site/api/" is skipped.
            if (nombre is null || fisica is null || !nombre.EndsWith('/') || nombre.IndexOf('/') != nombre.Length - 1)
                continue; // solo la raíz, no los directorios virtuales de adentro

            // physicalPath viene con las variables sin expandir (%SystemDrive%\...) y
            // si se comparan así nunca darían igual a la carpeta real.
            carpetas.TryAdd(nombre.TrimEnd('/'), Environment.ExpandEnvironmentVariables(fisica));
        }
        return carpetas;
    }

    public void EliminarSitio(string nombre)
    {
        // Missing IIS or a missing site is not an error, so removal can be repeated.
        if (!File.Exists(Appcmd) || !Existe("site", nombre)) return;
        Exigir(["delete", "site", $"/site.name:{nombre}"], $"eliminar el sitio {nombre}");
    }

    public void EliminarAppPool(string nombre)
    {
        if (!File.Exists(Appcmd) || !Existe("apppool", nombre)) return;
        Exigir(["delete", "apppool", $"/apppool.name:{nombre}"], $"eliminar el app pool {nombre}");
    }

    public IReadOnlyList<string> AplicacionesDelAppPool(string nombre)
    {
        if (!File.Exists(Appcmd)) return [];
        var (codigo, xml) = Procesos.Ejecutar(Appcmd, ["list", "app", $"/apppool.name:{nombre}", "/xml"]);
        return codigo != 0 ? [] : AplicacionesEnXml(xml);
    }

    /// <summary>Aplicaciones que sirve el app pool, una línea "sitio/ruta" por cada una.</summary>
    public static IReadOnlyList<string> AplicacionesEnXml(string xml) =>
        XDocument.Parse(xml)
            .Descendants("APP")
            .Select(app => (string?)app.Attribute("APP.NAME"))
            .OfType<string>()
            .ToList();

    /// <summary>
    /// Any failure of the listing reads as not existing, and the caller then tries to add it.
    /// </summary>
    private static bool Existe(string tipo, string nombre)
    {
        var (codigo, salida) = Procesos.Ejecutar(Appcmd, ["list", tipo, $"/name:{nombre}"]);
        return codigo == 0 && !string.IsNullOrWhiteSpace(salida);
    }

    /// <summary>
    /// The output carries stderr too, so the exception shows appcmd's own message.
    /// </summary>
    private static void Exigir(IEnumerable<string> args, string accion)
    {
        var (codigo, salida) = Procesos.Ejecutar(Appcmd, args);
        if (codigo != 0)
            throw new ErrorInstalacion($"No pude {accion} en IIS: {salida.Trim()}");
    }
}
