/*
 * Holds report filter criteria as an immutable record and supplies IQueryable filters written as
 * expression trees so EF Core can translate them. The list filters go through PorLista and
 * Coincide, which splice a field selector into one shared normalising lambda. PorUsosCfdi joins
 * two such predicates according to whether the company issued the CFDI. Each filter returns the
 * query untouched when its criterion means everything, and each only adds a Where, so they chain
 * in any order.
 */
using System.Linq;
using System.Linq.Expressions;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore.Query;

namespace DescargaXML.Core.Reportes;
/// <summary>
/// Todas passes an empty id list, which PorEmpresas treats as no company restriction.
/// </summary>
public sealed record FiltroReporte(
    IReadOnlyList<int> EmpresaIds,
    DateTime FechaInicio,
    DateTime FechaFin)
{
    public string? MetodoPago { get; init; }
    public SeleccionLista FormasPago { get; init; } = SeleccionLista.Todas;
    public UsosPorSentido UsosCfdi { get; init; } = UsosPorSentido.Todas;
    public SeleccionLista TiposComprobante { get; init; } = SeleccionLista.Todas;
    public SeleccionLista Contrapartes { get; init; } = SeleccionLista.Todas;
    public EstatusCfdiFiltro Estatus { get; init; }
    public ContabilizadoFiltro Contabilizado { get; init; }
    public static FiltroReporte Todas(DateTime inicio, DateTime fin) =>
        new(Array.Empty<int>(), inicio, fin);

    public static FiltroReporte De(int empresaId, DateTime inicio, DateTime fin) =>
        new(new[] { empresaId }, inicio, fin);
}
public static class FiltrosCfdi
{
    public static IQueryable<CfdiDescargado> PorMetodoPago(this IQueryable<CfdiDescargado> consulta, string? metodo) => metodo switch
    {
        "PUE" => consulta.Where(c => (c.TipoComprobante == "I" || c.TipoComprobante == "E")
            && (c.MetodoPago == "PUE" || c.MetodoPago == null)),
        "PPD" => consulta.Where(c => (c.TipoComprobante == "I" || c.TipoComprobante == "E")
            && c.MetodoPago == "PPD"),
        _ => consulta,
    };
    public static IQueryable<CfdiDescargado> PorDocumento(this IQueryable<CfdiDescargado> consulta, string texto)
    {
        // Interpretar classifies the text. Its value is copied to a local that the lambdas below
        // capture.
        var b = BusquedaDocumento.Interpretar(texto);
        string valor = b.Valor;
        return b.Tipo switch
        {
            TipoBusquedaDocumento.UuidExacto => consulta.Where(c => c.Uuid == valor),
            TipoBusquedaDocumento.PrefijoUuid => consulta.Where(c => c.Uuid.StartsWith(valor)),
            TipoBusquedaDocumento.Documento => consulta.Where(c =>
                (c.Folio ?? "").Replace("-", "").Replace(" ", "").ToUpper() == valor
                || ((c.Serie ?? "") + (c.Folio ?? "")).Replace("-", "").Replace(" ", "").ToUpper() == valor),
            _ => consulta,
        };
    }

    public static IQueryable<CfdiDescargado> PorEstatus(this IQueryable<CfdiDescargado> consulta, EstatusCfdiFiltro estatus) => estatus switch
    {
        EstatusCfdiFiltro.Vigentes => consulta.Where(c => !c.EsCancelado),
        EstatusCfdiFiltro.Cancelados => consulta.Where(c => c.EsCancelado),
        _ => consulta,
    };

    /// <summary>
    /// Direction compares each CFDI's RFCs with its company's RFC. A CFDI whose issuer and receiver
    /// both equal that RFC passes either filter.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorSentido(this IQueryable<CfdiDescargado> consulta, SentidoFiltro sentido) => sentido switch
    {
        SentidoFiltro.Emitidas => consulta.Where(c => c.RfcEmisor == c.Empresa.Rfc),
        SentidoFiltro.Recibidas => consulta.Where(c => c.RfcReceptor == c.Empresa.Rfc),
        _ => consulta,
    };

    public static IQueryable<CfdiDescargado> PorFormasPago(this IQueryable<CfdiDescargado> consulta, SeleccionLista formas) =>
        PorLista(consulta, formas, c => c.FormaPago);

    public static IQueryable<CfdiDescargado> PorTiposComprobante(this IQueryable<CfdiDescargado> consulta, SeleccionLista tipos) =>
        PorLista(consulta, tipos, c => c.TipoComprobante);

    /// <summary>
    /// The counterpart is the receiver when the company issued the CFDI and the issuer otherwise.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorContrapartes(this IQueryable<CfdiDescargado> consulta, SeleccionLista contrapartes) =>
        PorLista(consulta, contrapartes, c => c.RfcEmisor == c.Empresa.Rfc ? c.RfcReceptor : c.RfcEmisor);

    /// <summary>
    /// Issued CFDIs are filtered with the issued list and received ones with the received list;
    /// when both lists are the same selection it applies to every CFDI.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorUsosCfdi(this IQueryable<CfdiDescargado> consulta, UsosPorSentido usos)
    {
        if (usos.EsTodas)
            return consulta;
        // With matching lists one predicate serves every CFDI, so no branch on direction is
        // needed.
        if (usos.Iguales)
            return PorLista(consulta, usos.Emitidas, c => c.UsoCfdi);
        var emitidas = Coincide(usos.Emitidas, c => c.UsoCfdi);
        var recibidas = Coincide(usos.Recibidas, c => c.UsoCfdi);
        // Anything not issued by the company goes to the received branch, including a CFDI where
        // neither RFC matches.
        Expression<Func<CfdiDescargado, bool>> esEmitida = c => c.RfcEmisor == c.Empresa.Rfc;
        // Both list predicates are rebound to this parameter so that the combined body forms a
        // single lambda.
        var p = esEmitida.Parameters[0];
        // Builds (issued AND issued-list match) OR (NOT issued AND received-list match).
        var cuerpo = Expression.OrElse(
            Expression.AndAlso(esEmitida.Body, ReplacingExpressionVisitor.Replace(emitidas.Parameters[0], p, emitidas.Body)),
            Expression.AndAlso(Expression.Not(esEmitida.Body), ReplacingExpressionVisitor.Replace(recibidas.Parameters[0], p, recibidas.Body)));
        return consulta.Where(Expression.Lambda<Func<CfdiDescargado, bool>>(cuerpo, p));
    }

    private static IQueryable<CfdiDescargado> PorLista(IQueryable<CfdiDescargado> consulta, SeleccionLista seleccion,
        Expression<Func<CfdiDescargado, string?>> campo) =>
        seleccion.EsTodas ? consulta : consulta.Where(Coincide(seleccion, campo));

    /// <summary>
    /// The SQL form of <see cref="SeleccionLista.Coincide"/>: the field is trimmed and
    /// upper-cased, and a blank value is compared as "SIN".
    /// </summary>
    private static Expression<Func<CfdiDescargado, bool>> Coincide(SeleccionLista seleccion,
        Expression<Func<CfdiDescargado, string?>> campo)
    {
        if (seleccion.EsTodas)
            return c => true;
        // An empty selection yields a constant false, so the query returns no rows.
        if (seleccion.EsNinguna)
            return c => false;
        // Materialised once so that the lambda captures a plain list for Contains.
        var valores = seleccion.Valores.ToList();
        // The field is trimmed and upper-cased, and a null or blank field counts as ValorSin. For
        // example, " 03 " becomes "03". Selection values therefore need to be stored in that
        // normalised form to match. Exclude mode negates the same test.
        Expression<Func<string?, bool>> dentro = seleccion.Modo == ModoSeleccion.Incluir
            ? v => valores.Contains(v == null || v.Trim() == "" ? SeleccionLista.ValorSin : v.Trim().ToUpper())
            : v => !valores.Contains(v == null || v.Trim() == "" ? SeleccionLista.ValorSin : v.Trim().ToUpper());
        // Replaces the parameter v with the selector body, for example c.FormaPago, and reuses the
        // selector's own parameter for the result.
        var cuerpo = ReplacingExpressionVisitor.Replace(dentro.Parameters[0], campo.Body, dentro.Body);
        return Expression.Lambda<Func<CfdiDescargado, bool>>(cuerpo, campo.Parameters);
    }
}
