namespace DescargaXML.Core.Licencias;

/// <summary>Versión del producto que se informa al servidor de licencias.</summary>
public static class VersionProducto
{
    private static string Leer()
    {
        var version = typeof(VersionProducto).Assembly.GetName().Version ?? new System.Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>Mayor.menor.compilación del ensamblado.</summary>
    public static string Actual { get; } = Leer();
}
