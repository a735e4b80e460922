namespace DescargaXML.Core.Servicios;

/// <summary>
/// Resultado de consultar folios por ventana: cuántos CFDI de la ventana ya se conocían y cuántos folios se solicitaron.
/// </summary>
public sealed record ResultadoFolioPorVentana(int ConocidosEnVentana, int FoliosSolicitados);
