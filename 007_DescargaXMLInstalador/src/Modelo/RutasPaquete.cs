namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Dónde viven las piezas dentro del paquete ya descomprimido. Se obtiene con
/// <see cref="Desde"/>, que antes comprueba que el paquete esté completo.
/// </summary>
public sealed record RutasPaquete(string Raiz, Version Version)
{
    /// <summary>El sitio.</summary>
    public string App => Path.Combine(Raiz, "app");

    /// <summary>
    /// La versión como va en los nombres de archivo del paquete: tres partes.
    /// </summary>
    public string VersionTexto => Version.ToString(3);

    /// <summary>El servicio de actualizaciones.</summary>
    public string Servicio => Path.Combine(Raiz, "servicio");

    /// <summary>El Aplicador que el servicio invoca.</summary>
    public string Aplicador => Path.Combine(Raiz, "aplicador");

    /// <summary>El manifiesto de esta versión, en la raíz del paquete.</summary>
    public string Manifiesto => Path.Combine(Raiz, "manifiesto-" + VersionTexto + ".json");

    /// <summary>
    /// Si el paquete trae el servicio, el Aplicador y el manifiesto: eso es lo
    /// que el asistente copia (y registra) en la PC.
    /// </summary>
    public bool TraeActualizador => File.Exists(Path.Combine(Servicio, "Pelterio.Actualizaciones.Servicio.exe"))
        && File.Exists(Path.Combine(Aplicador, "Aplicador.exe"))
        && File.Exists(Manifiesto);

    /// <summary>La carpeta <c>certificados</c> del paquete.</summary>
    public string Certificados => Path.Combine(Raiz, "certificados");

    /// <summary>
    /// True only when the certificate tool's executable is present; a certificados folder without
    /// it counts as absent.
    /// </summary>
    public bool TraeCertificados => File.Exists(Path.Combine(Certificados, "ControlAgent.Certificados.exe"));

    /// <summary>La carpeta <c>navegador</c>, si el paquete la trae; si no, null.</summary>
    public string? Navegador
    {
        get
        {
            // Checked again on every read, so a folder created or removed after construction
            // changes the result.
            var carpeta = Path.Combine(Raiz, "navegador");
            return Directory.Exists(carpeta) ? carpeta : null;
        }
    }

    /// <summary>
    /// El instalador de ASP.NET Core Hosting Bundle, si el paquete lo trae en
    /// la carpeta <c>requisitos</c>: sin él IIS no sabe servir el sitio. Si hay
    /// más de uno se toma el último por nombre. Null si no está la carpeta o no
    /// trae ninguno.
    /// </summary>
    public string? HostingBundle
    {
        get
        {
            var carpeta = Path.Combine(Raiz, "requisitos");
            if (!Directory.Exists(carpeta))
                return null;
            // The pattern only matches version 10 bundles. GetFiles returns files in no set order,
            // so sorting makes the pick the same on every run.
            return Directory.GetFiles(carpeta, "dotnet-hosting-10.*-win.exe")
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .LastOrDefault();
        }
    }

    /// <summary>
    /// Comprueba que el paquete esté completo y devuelve sus rutas.
    /// </summary>
    public static RutasPaquete Desde(string raiz, Version version)
    {
        // The web DLL marks a usable app folder; if it is missing, nothing else is checked.
        if (!File.Exists(Path.Combine(raiz, "app", "DescargaXML.Web.dll")))
            throw new ErrorInstalacion(
                "No encuentro la carpeta 'app' junto al instalador. Descomprime el ZIP " +
                "completo y corre Instalar.exe desde la carpeta descomprimida.");
        // Built before the version check because TraeActualizador reads its paths from the
        // instance. Packages older than 2.0 pass without the updater pieces.
        var rutas = new RutasPaquete(raiz, version);
        // Desde la 2.0 el paquete trae también el servicio, el Aplicador y el manifiesto.
        if (version >= new Version(2, 0, 0) && !rutas.TraeActualizador)
            throw new ErrorInstalacion(
                "El paquete está incompleto: faltan las carpetas 'servicio' o 'aplicador', o el manifiesto. Descomprime el ZIP completo.");
        return rutas;
    }
}
