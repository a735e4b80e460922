namespace DescargaXML.Core.Instalacion;

/// <summary>
/// Cadenas de conexión armadas a partir de instalacion.json: la de la app y las que usa Dalriren.
/// </summary>
public sealed record ConexionesSql(
    string AppDb,
    string PlantillaAdd,
    string Directorio,
    string Generales,
    string PlantillaContabilidad);
