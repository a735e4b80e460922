namespace DescargaXML.Core.Servicios;

/// <summary>
/// La vista de una tabla con sus columnas extra, sus columnas ocultas y su orden.
/// </summary>
public sealed record PreferenciaVista(
    string Vista,
    IReadOnlyList<string> Extra,
    IReadOnlyList<string> Ocultas,
    string? Orden = null,
    bool OrdenDesc = false)
{
    /// <summary>
    /// ¿La vista tiene ajustes? Cuenta tanto una columna extra como una columna oculta.
    /// </summary>
    public bool Ajustada => Extra.Count > 0 || Ocultas.Count > 0;
}
