namespace DescargaXML.Core.Instalacion;

/// <summary>
/// Dónde está el archivo de esta instalación.
/// </summary>
public sealed record UbicacionInstalacion(string Ruta)
{
    /// <summary>
    /// Also false for an invalid path or one without access. It does not throw.
    /// </summary>
    public bool Existe => File.Exists(Ruta);
}
