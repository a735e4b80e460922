using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Una celda del Tablero: combinación ejercicio + periodo con su resultado y el enlace
/// de drill-down hacia el detalle.
/// </summary>
public sealed record CeldaDeclaracion(int Ejercicio, int Periodo, ResultadoCelda Resultado, string Enlace, bool SinPdf = false);

/// <summary>
/// Una fila del Tablero: una empresa con sus celdas, un ResultadoCelda por combinación
/// ejercicio + periodo del rango.
/// </summary>
public sealed record FilaDeclaraciones(int EmpresaId, string Rfc, string RazonSocial, IReadOnlyList<CeldaDeclaracion> Celdas);

/// <summary>
/// Un documento de un rango declarado, para listarlo en la fila correspondiente del
/// panel de detalle.
/// </summary>
public sealed record DocumentoListado(int Id, TipoDocumentoDeclaracion Tipo);

/// <summary>
/// Una declaración concreta dentro de la Celda de detalle: el Resumen
/// más los documentos que declaró.
/// </summary>
public sealed record DeclaracionDetalle(DeclaracionResumen Resumen, IReadOnlyList<DocumentoListado> Documentos);

/// <summary>
/// El detalle de una Celda: todas sus declaraciones y las Obligaciones sin declaración
/// dentro de ella. Lleva la identidad completa de la empresa más el Ejercicio
/// y el Periodo.
/// </summary>
public sealed record DetalleCelda(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    FamiliaDeclaracion Familia,
    int Ejercicio,
    int Periodo,
    ResultadoCelda Resultado,
    IReadOnlyList<DeclaracionDetalle> Declaraciones,
    IReadOnlyList<string> Obligaciones);
