using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Infonavit;

/// Snapshot inmutable de un <see cref="AvisoDescuento"/> para consumo por el calculador
/// puro. El binding a SQL (filtrar por mes/bimestre/sub-filtro, leer los 6 campos) lo hace
/// el servicio orquestador; este record solo modela la
/// forma del dato ya extraído.
public sealed record AvisoCalculo(
    string Folio,
    ClasificacionAviso Clasificacion,
    DateOnly FechaAviso,
    string? TipoDescuento,     // P | C | V
    decimal? Valor,            // para P: porcentaje (28.5); para C/V: golpes (225)
    DateOnly? FechaOtorgamiento  // NULL = aviso de traspaso (cuenta anterior)
);
