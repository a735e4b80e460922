namespace DescargaXML.Core.Validaciones;

using DescargaXML.Core.Cfdi;

/// <summary>El catálogo completo de las 14 validaciones.</summary>
public static class CatalogoValidaciones {
    /// <summary>
    /// Exact, case-sensitive match on Clave. Returns null when no validation has that key, and the
    /// first in list order if two share it.
    /// </summary>
    public static IValidacionCfdi? Buscar(string clave) => Todas.FirstOrDefault(v => v.Clave == clave);
    public static readonly IReadOnlyList<IValidacionCfdi> Todas =
    [
        new ValidacionNoBancarizado(),        new ValidacionUsoS01(),
        new ValidacionPue99(),                new ValidacionPpdForma(),
        new ValidacionPueConRep(),            new ValidacionSustitucionVigente(),
        new ValidacionPagoMayor(),            new ValidacionRepIngresoCancelado(),
        new ValidacionRepFueraPlazo(),        new ValidacionPagoFuturo(),
        new ValidacionRegimenDistinto(),      new ValidacionArrendamientoSinPredial(),
        new ValidacionResicoSinRetencionEmitida(),
        new ValidacionResicoSinRetencionRecibida()];
}

/// <summary>
/// RenglonesPago puts payments that have a NumParcialidad first, because false sorts before true,
/// then orders by that number, FechaPago and FechaRep. The amount is null unless the document
/// currency is MXN.
/// </summary>
internal static class DocumentosRelacionados {
    /// <summary>
    /// Renglones de los pagos aplicados, ordenados por parcialidad, fecha de pago y
    /// fecha del REP. El importe solo se informa cuando el documento está en MXN.
    /// </summary>
    internal static IReadOnlyList<DocumentoRelacionadoValidacion> RenglonesPago(
            IEnumerable<PagoAplicado> pagos, string rol) =>
        [.. pagos
            .OrderBy(p => !p.NumParcialidad.HasValue)
            .ThenBy(p => p.NumParcialidad)
            .ThenBy(p => p.FechaPago)
            .ThenBy(p => p.FechaRep)
            .Select(p => new DocumentoRelacionadoValidacion(
                p.RepId, p.RepUuid, rol, p.FechaPago,
                Moneda(p.MonedaDocumento) == "MXN" ? p.ImportePagado : null,
                new DetallePago(
                    p.NumParcialidad, p.FechaPago, p.FechaRep,
                    p.SaldoAnterior, p.ImportePagado, p.SaldoInsoluto,
                    p.MonedaDocumento, p.TotalRepMxn),
                "P", null, null, false))];

    /// <summary>
    /// Renglón de un documento relacionado. Si el UUID está en el contexto: referencia
    /// completa del CFDI. Si no: el UUID en bruto con el Id recibido.
    /// </summary>
    internal static DocumentoRelacionadoValidacion Relacionado(ContextoValidacion ctx, string uuid, string rol, int? id = null) {
        // uuid must not be null. The trimmed value is both the lookup key and the UUID of the
        // fallback row.
        string up = uuid.Trim();
        // When the UUID is found, the id argument is ignored and the CFDI's own Id is used.
        return ctx.PorUuid.TryGetValue(up, out CfdiValidable? c)
            ? DeCfdi(c, rol)
            : new DocumentoRelacionadoValidacion(id, up, rol, null, null);
    }

    /// <summary>Renglón de un CFDI ya identificado.</summary>
    internal static DocumentoRelacionadoValidacion DeCfdi(CfdiValidable c, string rol) => new(
        c.Id, c.Uuid, rol, c.FechaFlujo, c.TotalMxn, null,
        c.Tipo, c.Serie, c.Folio, c.EsCancelado);

    /// <summary>
    /// Null, empty or blank counts as MXN; otherwise " usd " becomes "USD".
    /// </summary>
    internal static string Moneda(string? m) => string.IsNullOrWhiteSpace(m) ? "MXN" : m.Trim().ToUpperInvariant();
}

/// <summary>
/// Relación de la que cuelga un CFDI, con igualdad de valor y <c>Deconstruct</c>.
///
/// El ORDEN de las propiedades en el constructor primario es el orden posicional
/// del Deconstruct y del pattern matching con paréntesis: no lo reordenes.
/// </summary>
public sealed record RelacionValidable(
    OrigenRelacion Origen,
    string UuidRelacionado,
    string? TipoRelacion,
    int? NumParcialidad,
    decimal? ImportePagado,
    string? MonedaDocumento,
    DateTime? FechaPago,
    decimal? SaldoAnterior = null,
    decimal? SaldoInsoluto = null
);
