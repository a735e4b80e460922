/*
 * Defines a CFDI's flow date and filters queries by it. Types "P" and "N" use the payment date
 * when one exists, and every other CFDI uses its issue date. FlujoDesde and FlujoAntesDe repeat
 * the rule inline inside query lambdas. PorPeriodoFlujo chains the two into a half-open range.
 */
using System.Linq;
using System.Linq.Expressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;
public static class FechaFlujoExtensiones
{
    /// <summary>
    /// In-memory form of the rule; it has to stay in step with the two query lambdas below.
    /// </summary>
    public static DateTime FechaFlujo(this CfdiDescargado c) =>
        (c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null
            ? c.FechaPago.Value
            : c.Fecha;

    /// <summary>
    /// The day after finInclusivo is the exclusive bound. For example, an end of 31 Jan 15:00 still
    /// keeps everything up to 31 Jan 23:59:59.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorPeriodoFlujo(this IQueryable<CfdiDescargado> consulta, DateTime inicio, DateTime finInclusivo) =>
        consulta.FlujoDesde(inicio.Date).FlujoAntesDe(finInclusivo.Date.AddDays(1));

    public static IQueryable<CfdiDescargado> FlujoDesde(this IQueryable<CfdiDescargado> consulta, DateTime inicio) =>
        consulta.Where(c => (c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null
            ? c.FechaPago.Value >= inicio : c.Fecha >= inicio);

    public static IQueryable<CfdiDescargado> FlujoAntesDe(this IQueryable<CfdiDescargado> consulta, DateTime limite) =>
        consulta.Where(c => (c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null
            ? c.FechaPago.Value < limite : c.Fecha < limite);
}
