namespace DescargaXML.Core.Security;

/// <summary>
/// Un secreto guardado en la base: la tabla donde vive, el id de su fila y el
/// valor tal como estaba guardado.
/// </summary>
public sealed record SecretoBase(string Tabla, string Id, string Valor);

/// <summary>
/// El resumen de una prueba contra una clave: cuántos secretos abren y cuáles no.
/// </summary>
public sealed record ClasificacionLlave(
    int Abiertos,
    IReadOnlyList<SecretoBase> NoAbiertos);
