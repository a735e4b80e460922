using DescargaXML.Core.Declaraciones;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Una declaración ya leída del SAT con sus documentos en memoria, lista
/// para guardarse.
/// </summary>
/// <param name="Periodo">Periodo fiscal de la declaración.</param>
/// <param name="Fila">Datos de la fila en la grilla del SAT.</param>
/// <param name="Pagada">
/// <c>true</c> si se validó el comprobante de pago de la declaración.
/// </param>
/// <param name="PdfDeclaracion">PDF de la declaración; nulo si el SAT no lo emitió.</param>
/// <param name="PdfAcuse">PDF del acuse de recepción; nulo si el SAT no lo emitió.</param>
/// <param name="PdfPago">PDF del comprobante de pago; nulo si no se obtuvo.</param>
/// <param name="Ejercicio">Ejercicio fiscal de la declaración.</param>
public sealed record DeclaracionLeida(
    int Periodo,
    FilaConsultaDeclaracion Fila,
    bool Pagada,
    byte[]? PdfDeclaracion,
    byte[]? PdfAcuse,
    byte[]? PdfPago,
    string? MensajeSatDeclaracion = null,
    string? MensajeSatAcuse = null,
    string? MensajeSatPago = null,
    int? Ejercicio = null);
