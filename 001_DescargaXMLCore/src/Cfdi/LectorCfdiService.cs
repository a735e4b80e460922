namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Representa un concepto de un CFDI (nodo <c>Concepto</c>).
/// </summary>
/// <param name="ClaveProdServ">Atributo <c>ClaveProdServ</c> del concepto (clave catálogo SAT de producto o servicio).</param>
/// <param name="NoIdentificacion">Atributo <c>NoIdentificacion</c> opcional del concepto.</param>
/// <param name="Cantidad">Atributo <c>Cantidad</c> del concepto.</param>
/// <param name="ClaveUnidad">Atributo <c>ClaveUnidad</c> del concepto (clave catálogo SAT).</param>
/// <param name="Unidad">Atributo <c>Unidad</c> opcional del concepto.</param>
/// <param name="Descripcion">Atributo <c>Descripcion</c> del concepto.</param>
/// <param name="ValorUnitario">Atributo <c>ValorUnitario</c> del concepto.</param>
/// <param name="Importe">Atributo <c>Importe</c> del concepto.</param>
/// <param name="Descuento">Atributo <c>Descuento</c> opcional del concepto; <see langword="null"/> cuando no aplica.</param>
/// <param name="ObjetoImp">Atributo <c>ObjetoImp</c> opcional del concepto; <see langword="null"/> cuando no aplica.</param>
/// <param name="Impuestos">Lista de impuestos por concepto; <see langword="null"/> cuando no existe el nodo <c>cfdi:Impuestos</c> en el concepto.</param>
/// <param name="CuentasPrediales">Lista de números de cuenta predial del concepto (nodos <c>cfdi:CuentaPredial/Numero</c>); <see langword="null"/> cuando no existen.</param>
public sealed record ConceptoCfdi(
    string ClaveProdServ,
    string? NoIdentificacion,
    decimal Cantidad,
    string ClaveUnidad,
    string? Unidad,
    string Descripcion,
    decimal ValorUnitario,
    decimal Importe,
    decimal? Descuento,
    string? ObjetoImp = null,
    IReadOnlyList<ImpuestoConceptoCfdi>? Impuestos = null,
    IReadOnlyList<string>? CuentasPrediales = null);

/// <summary>
/// Representa un impuesto de un CFDI (nodo hijo de <c>Impuestos</c>).
/// </summary>
/// <param name="Tipo">Indica si el impuesto es trasladado o retenido.</param>
/// <param name="Impuesto">Atributo <c>Impuesto</c> del CFDI.</param>
/// <param name="TipoFactor">Atributo <c>TipoFactor</c> del CFDI.</param>
/// <param name="TasaOCuota">Atributo <c>TasaOCuota</c> del CFDI.</param>
/// <param name="Importe">Atributo <c>Importe</c> del impuesto.</param>
public sealed record ImpuestoCfdi(
    string Tipo,
    string? Impuesto,
    string? TipoFactor,
    decimal? TasaOCuota,
    decimal Importe);


/// <summary>
/// Representa el timbre fiscal digital contenido en el complemento <c>TimbreFiscalDigital</c>.
/// </summary>
/// <param name="Uuid">UUID del timbre fiscal digital.</param>
/// <param name="FechaTimbrado">Fecha y hora de timbrado del documento.</param>
/// <param name="RfcProvCertif">RFC del proveedor que efectuó el timbrado.</param>
/// <param name="SelloCfd">Sello del CFDI presente en el timbre.</param>
/// <param name="NoCertificadoSat">Número de certificado del SAT que emitió el sello del timbre.</param>
/// <param name="SelloSat">Sello del SAT presente en el timbre.</param>
public sealed record TimbreCfdi(
    string Uuid,
    DateTime FechaTimbrado,
    string? RfcProvCertif,
    string? SelloCfd,
    string? NoCertificadoSat,
    string? SelloSat);

/// <summary>
/// Representa un documento relacionado dentro de un CFDI.
/// </summary>
/// <param name="TipoRelacion">Atributo interno <c>TipoRelacion</c> del nodo <c>CfdiRelacionado</c>.</param>
/// <param name="Uuid">Atributo interno <c>UUID</c> del nodo <c>CfdiRelacionado</c>.</param>
public sealed record CfdiRelacionadoCfdi(string TipoRelacion, string Uuid);

/// <summary>
/// Representa el complemento de Recepción de Pagos 2.0 dentro del documento CFDI.
/// </summary>
/// <param name="Version">Versión del complemento de Recepción de Pagos.</param>
/// <param name="MontoTotalPagos">Suma de los importes pagados registrados en los pagos.</param>
/// <param name="Totales">Totales de traslados y retenciones del conjunto de pagos.</param>
/// <param name="Pagos">Pagos registrados dentro del nodo de Recepción de Pagos.</param>
public sealed record PagosCfdi(
    string Version,
    decimal? MontoTotalPagos,
    IReadOnlyList<TotalPagoCfdi> Totales,
    IReadOnlyList<PagoCfdi> Pagos);
