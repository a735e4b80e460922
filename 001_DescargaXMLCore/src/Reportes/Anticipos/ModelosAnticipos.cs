namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>
/// Parámetros del reporte de anticipos y aplicaciones.
/// </summary>
/// <param name="EmpresaIds">Empresas a incluir (una o todas).</param>
/// <param name="Desde">Inicio del rango de fechas de emisión (inclusive).</param>
/// <param name="Corte">Fin del rango de fechas de emisión (inclusivo).</param>
/// <param name="Contrapartes">Filtro opcional por emisor/receptor del documento
/// (RFC o nombre); sin valor, no se filtra.</param>
/// <param name="Estados">Estados de anticipo a incluir; vacío o nulo = todos
/// (<see cref="EstadoAnticipo"/>).</param>
/// <param name="Uuid">Filtro parcial ("contiene") de UUID.</param>
/// <param name="SoloPendientes">Si es <c>true</c>, solo muestra anticipos sin asignar o
/// con monto restante por asignar.</param>
public sealed record ParametrosAnticipos(
    IReadOnlyList<int> EmpresaIds,
    DateTime Desde,
    DateTime Corte,
    SeleccionLista? Contrapartes,
    IReadOnlyCollection<EstadoAnticipo>? Estados = null,
    string? Uuid = null,
    bool SoloPendientes = false);

/// <summary>
/// Un documento (CFDI) que aparece como anticipo o como aplicación, con las columnas
/// comunes de ambos reportes.
/// </summary>
/// <param name="Papel">Con el que participa en este reporte.</param>
/// <param name="CfdiId">Id local del CFDI.</param>
/// <param name="Uuid">UUID del CFDI (clave fiscal).</param>
/// <param name="Fecha">Fecha de emisión del CFDI.</param>
/// <param name="SerieFolio">Serie y folio.</param>
/// <param name="Moneda">Moneda (&quot;MXN&quot;, &quot;USD&quot;, &quot;XXX&quot;).</param>
/// <param name="TipoCambio">Tipo de cambio; <c>null</c> cuando no aplica.</param>
/// <param name="Total">Total del CFDI en su moneda original.</param>
/// <param name="FormaPago">Forma de pago (&quot;01&quot;..&quot;99&quot;).</param>
/// <param name="MetodoPago">Método de pago (&quot;PUE&quot; o &quot;PPD&quot;).</param>
/// <param name="TipoRelacion">Tipo de relación del CFDI (catálogo c_TipoRelacion del
/// SAT); <c>null</c> si el CFDI no tiene CfdiRelacionados.</param>
/// <param name="Cancelado">Si el CFDI está cancelado.</param>
/// <param name="Asignado">Monto ya asignado a aplicaciones; <c>null</c> cuando no se
/// informa.</param>
public sealed record DocumentoAnticipo(
    PapelDocumento Papel,
    int CfdiId,
    string Uuid,
    DateTime Fecha,
    string SerieFolio,
    string Moneda,
    decimal? TipoCambio,
    decimal Total,
    string FormaPago,
    string MetodoPago,
    string? TipoRelacion,
    bool Cancelado,
    decimal? Asignado = null);
