using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Una fila por declaración de un tipo dado: identificador, operación,
/// línea de captura y totales a cargo.
/// </summary>
public sealed record DeclaracionResumen(
    int Id,
    string NumeroOperacion,
    string TipoDeclaracion,
    DateTime FechaPresentacion,
    decimal ImporteACargo,
    EstadoPagoDeclaracion EstadoPago,
    string LineaCaptura,
    string? EstatusSat = null,
    OrigenLote Origen = OrigenLote.Automatico,
    string? AvisoDocumentos = null);

/// <summary>
/// Última vez que se le preguntó al SAT por declaraciones del (RFC, año,
/// periodo) de la familia.
/// </summary>
public sealed record ConsultaPeriodo(
    DateTime FechaUtc,
    bool Exito,
    string? Mensaje);

/// <summary>
/// Entrada de la matriz (RFC, familia, año, periodo): las obligaciones
/// vigentes del RFC, las declaraciones ya leídas y la última consulta.
/// </summary>
public sealed record EntradaCelda(
    int EmpresaId,
    string Rfc,
    FamiliaDeclaracion Familia,
    int Ejercicio,
    int Periodo,
    bool TieneObligacionesLeidas,
    IReadOnlyList<ObligacionVigente> Obligaciones,
    IReadOnlyList<DeclaracionResumen> Declaraciones,
    ConsultaPeriodo? UltimaConsulta,
    ExclusionVigente? Exclusion = null);

/// <summary>Resultado de una celda: estado, texto de resolución y motivo.</summary>
public sealed record ResultadoCelda(
    EstadoCelda Estado,
    string Texto,
    string? Motivo);
