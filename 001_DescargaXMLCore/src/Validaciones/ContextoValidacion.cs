using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Entrada de <c>EjecutarValidaciones</c>: los CFDI ya cargados y la resolución de lo que citan.
/// El caller (`ValidacionService`) hace las consultas y arma este contexto; las reglas son
/// funciones puras de él, sin la base de datos. `delEjercicio` son los CFDI del ejercicio a
/// validar; `relacionados` son los CFDI que se citan y caen fuera de ese ejercicio.
/// </summary>
public sealed class ContextoValidacion
{
    /// <summary>
    /// Keyed by `UuidFactura` exactly as stored, ignoring case only. `PagosDe` does not trim its
    /// argument, unlike `CitanA`.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<PagoAplicado>> _pagos;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<(CfdiValidable Origen, RelacionValidable Relacion)>> _citas;

    public ContextoValidacion(
        IReadOnlyList<CfdiValidable> delEjercicio,
        IReadOnlyList<CfdiValidable> relacionados,
        IReadOnlyList<PagoAplicado> pagos,
        IReadOnlyList<RegimenVigente> regimenes,
        IReadOnlyList<CfdiValidable>? quienesRelacionan = null)
    {
        DelEjercicio = delEjercicio;

        // `quienesRelacionan` son CFDI (de cualquier periodo) que citan a alguno de los del ejercicio,
        // para llenar las relaciones en reversa. Se une a `relacionados` sin repetir Id: el mismo
        // CFDI puede entrar por un lado o por el otro.
        var todos = delEjercicio.Concat(relacionados).Concat(quienesRelacionan ?? []).GroupBy(c => c.Id).Select(g => g.First()).ToList();
        // The deduplication by Id above is what keeps this ToDictionary from throwing on a
        // repeated key. Because the concatenation puts `delEjercicio` first, its instance wins
        // over a copy from `relacionados` or `quienesRelacionan`.
        PorId = todos.ToDictionary(c => c.Id);
        // UUIDs are compared ignoring case but are not trimmed here. When two CFDI share a UUID,
        // the first one in combined order is kept.
        PorUuid = todos.GroupBy(c => c.Uuid, StringComparer.OrdinalIgnoreCase)
                       .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // CFDI que citan a un UUID, agrupados por ese UUID normalizado, con su relación.
        //
        // Se usa el conjunto *combinado* y no solo el ejercicio: un CFDI puede citar a un UUID aunque
        // caiga en otro periodo, y su UUID es global.
        _citas = todos.SelectMany(c => c.Relaciones
                      .Where(r => r.Origen == OrigenRelacion.Relacionado && !string.IsNullOrWhiteSpace(r.UuidRelacionado))
                      .Select(r => (Origen: c, Relacion: r)))
                  .GroupBy(x => x.Relacion.UuidRelacionado.Trim(), StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key,
                                g => (IReadOnlyList<(CfdiValidable, RelacionValidable)>)g.ToList(),
                                StringComparer.OrdinalIgnoreCase);

        // Los pagos se indexan por UUID de factura. Para saber si una factura ya está pagada no
        // importa quién hizo el REP, solo que el UUID esté citado por alguno.
        _pagos = pagos.GroupBy(p => p.UuidFactura, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => (IReadOnlyList<PagoAplicado>)g.ToList(), StringComparer.OrdinalIgnoreCase);

        Regimenes = regimenes;
    }

    public IReadOnlyList<CfdiValidable> DelEjercicio { get; }
    public IReadOnlyDictionary<string, CfdiValidable> PorUuid { get; }
    public IReadOnlyDictionary<int, CfdiValidable> PorId { get; }
    public IReadOnlyList<RegimenVigente> Regimenes { get; }

    /// <summary>
    /// Los pagos registrados que citan a esta factura, sobre el contexto ya cargado, sin consultar la base.
    /// </summary>
    public IReadOnlyList<PagoAplicado> PagosDe(string uuidFactura)
        => _pagos.TryGetValue(uuidFactura, out var pgs) ? pgs : [];

    /// <summary>
    /// Los CFDI que citan a un UUID, con su tipo de relación. Es la traducción del
    /// supuesto de la regla, que pregunta al revés de como están guardadas las relaciones.
    /// </summary>
    public IReadOnlyList<(CfdiValidable Origen, RelacionValidable Relacion)> CitanA(string uuid)
        => _citas.TryGetValue(uuid.Trim(), out var arriba)
            ? arriba.Where(x => !string.Equals(x.Origen.Uuid, uuid.Trim(), StringComparison.OrdinalIgnoreCase)).ToList()
            : [];

    /// <summary>
    /// Documentos relacionados que no son pagos, para el panel de detalle: lo que este CFDI cita y
    /// lo que cita a este CFDI (en reversa), además de los REP que lo pagan. No consulta la
    /// base de datos.
    /// </summary>
    public IReadOnlyList<DocumentoRelacionadoValidacion> RelacionadosGenerales(CfdiValidable c)
    {
        var lista = new List<DocumentoRelacionadoValidacion>();

        // Same filter as the `_citas` index, so the forward and reverse views agree on which
        // relations count. Repeated relations are not merged.
        foreach (var r in c.Relaciones.Where(r => r.Origen == OrigenRelacion.Relacionado && !string.IsNullOrWhiteSpace(r.UuidRelacionado)))
            lista.Add(DocumentosRelacionados.Relacionado(this, r.UuidRelacionado, RolQueCita(r.TipoRelacion)));

        // El complemento de recepción de pagos no declara la relación 04: vincula a su factura con
        // <c>doctosrelacionados</c>. Para este CFDI (el REP), esas facturas son «CFDI vinculados».
        if (c.Tipo == "P")
        {
            // Empty UUIDs, the REP's own UUID and repeats are skipped, so each invoice appears
            // once per REP.
            foreach (var uuidFactura in c.Pagos.Select(p => p.UuidRelacionado.Trim())
                         .Where(u => u.Length > 0 && !string.Equals(u, c.Uuid, StringComparison.OrdinalIgnoreCase))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                lista.Add(DocumentosRelacionados.Relacionado(this, uuidFactura, "Factura que paga"));
            }
        }

        // The list order is cited documents, then invoices paid, then citing documents, then
        // payment rows.
        foreach (var (origen, rel) in CitanA(c.Uuid))
            lista.Add(DocumentosRelacionados.DeCfdi(origen, RolCitado(origen, rel.TipoRelacion)));

        lista.AddRange(DocumentosRelacionados.RenglonesPago(PagosDe(c.Uuid), "REP que la paga"));

        return lista;
    }

    /// <summary>Rol de un documento que este CFDI cita, según el tipo del SAT.</summary>
    private static string RolQueCita(string? tipo)
    {
        var t = tipo?.Trim();
        if (string.IsNullOrEmpty(t)) return "Relaciona a: sin tipo";
        if (t == "04") return "CFDI que sustituye (04)";
        return $"Relaciona a: {DescripcionTipo(t)} ({t})";
    }

    /// <summary>Rol de un documento que cita a este CFDI, según el tipo y el tipo del comprobante.</summary>
    private static string RolCitado(CfdiValidable origen, string? tipo)
    {
        var t = tipo?.Trim();
        if (string.IsNullOrEmpty(t)) return "Lo relaciona: sin tipo";
        // Type "01" gets the credit-note label only when the citing CFDI is of type "E". Otherwise
        // it falls to the generic label.
        if (t == "01" && origen.Tipo == "E") return "Nota de crédito (01)";
        if (t == "04") return "Lo sustituye (04)";
        if (t == "07") return "Aplica su anticipo (07)";
        return $"Lo relaciona: {DescripcionTipo(t)} ({t})";
    }

    /// <summary>
    /// An unknown key is echoed back, so key "99" with no catalog entry yields "Relaciona a: 99
    /// (99)".
    /// </summary>
    private static string DescripcionTipo(string clave)
        => CatalogoCfdi.TipoRelacion.TryGetValue(clave, out var d) ? d : clave;
}
