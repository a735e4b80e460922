using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>
/// Estado de cuenta de un comprobante identificado como anticipo: su monto, las
/// facturas y egresos aplicados en él y el saldo a la fecha.
/// </summary>
public sealed record AnticipoEstadoCuenta(
    int EmpresaId,
    string EmpresaRfc,
    int CfdiId,
    string Uuid,
    DateTime Fecha,
    string? Serie,
    string? Folio,
    string? RfcContraparte,
    string? NombreContraparte,
    string? Moneda,
    decimal? TipoCambio,
    decimal Total,
    int Facturas,
    decimal Egresos,
    decimal Saldo,
    EstadoAnticipo Estado,
    int Dias,
    IReadOnlyList<DocumentoAnticipo> Documentos,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<string> UuidsCadena)
{
    /// <summary>Serie y folio unidos, omitiendo los vacíos.</summary>
    public string SerieFolio => string.Join("-", new[] { Serie, Folio }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Fecha de la factura donde se aplicó el anticipo por primera vez.</summary>
    public DateTime? PrimeraAplicacion => Documentos
        .Where(d => d.Papel == PapelDocumento.Factura && !d.Cancelado)
        .Select(d => (DateTime?)d.Fecha).Min();

    /// <summary>El folio de esa primera factura, con el UUID de respaldo.</summary>
    public string? FolioPrimeraAplicacion => Documentos
        .Where(d => d.Papel == PapelDocumento.Factura && !d.Cancelado)
        .OrderBy(d => d.Fecha)
        .Select(d => string.IsNullOrWhiteSpace(d.SerieFolio) ? d.Uuid : d.SerieFolio)
        .FirstOrDefault();
}
