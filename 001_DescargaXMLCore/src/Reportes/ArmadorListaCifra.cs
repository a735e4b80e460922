/*
 * Builds the list of entries behind one IVA figure from rows that are already classified and split
 * into current and cancelled. Armar keeps the rows that contribute to the figure through
 * Pertenece. It gives each entry a group (sums, excluded, does not sum, cancelled) and a reason,
 * and turns it into an entry with its amount and expected base and tax. It then sorts the entries
 * by flow date and UUID. IEPS and withheld ISR are decided by their own amounts and listed once
 * per CFDI; every other figure defers to ClasificadorCifrasIva and lists each row.
 */
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Reportes;

/// <summary>Arma la lista de una cifra desde el reporte ya clasificado y sus cancelados.</summary>
public static class ArmadorListaCifra
{
    /// <summary>
    /// Reason shown for an excluded row whose own MotivoExclusion is null.
    /// </summary>
    public const string MotivoExcluido = "Excluido en la Determinación";

    /// <summary>Los CFDI que suman, uno por comprobante.</summary>
    public static IReadOnlyList<RenglonIvaCfdi> CfdisQueSuman(
        IEnumerable<RenglonIvaCfdi> renglones) =>
        renglones
            .Where(r => ClasificadorCifrasIva.Suma(r.Renglon))
            .GroupBy(r => r.Renglon.CfdiId)
            .Select(g => g.First())
            .ToList();

    /// <summary>Las cifras a las que un renglón contribuye.</summary>
    public static IEnumerable<CifraIva> CifrasDe(RenglonIvaCfdi r) =>
        Enum.GetValues<CifraIva>().Where(c => Pertenece(r, c));

    /// <summary>Si el renglón contribuye a la cifra: IEPS e ISR retenido por su importe;
    /// las demás según el clasificador.</summary>
    public static bool Pertenece(RenglonIvaCfdi r, CifraIva cifra) => cifra switch
    {
        CifraIva.Ieps => r.Ieps != 0m,
        CifraIva.IsrRetenido => r.IsrRetenido != 0m,
        _ => ClasificadorCifrasIva.Pertenece(r.Renglon, cifra),
    };

    public static ListaCifraIva Armar(
        CifraIva cifra,
        IEnumerable<RenglonIvaCfdi> vigentes,
        IEnumerable<RenglonIvaCfdi> cancelados)
    {
        var items = new List<ItemListaCifra>();

        // IEPS e ISR retenido se listan con una fila por CFDI.
        if (cifra is CifraIva.Ieps or CifraIva.IsrRetenido)
        {
            // Grouping by CfdiId yields one entry per CFDI even when it has several rows.
            foreach (var grupo in vigentes.Where(r => Pertenece(r, cifra)).GroupBy(r => r.Renglon.CfdiId))
            {
                var r = grupo.First();
                // A CFDI is Suma if any of its rows sums, otherwise Excluido if any row is not
                // included, otherwise NoSuma; for example a CFDI with one summing row and one
                // excluded row gives a single Suma entry with no reason.
                var grupoItem = grupo.Any(x => ClasificadorCifrasIva.Suma(x.Renglon)) ? GrupoItemCifra.Suma
                    : grupo.Any(x => !x.Renglon.Incluir) ? GrupoItemCifra.Excluido
                    : GrupoItemCifra.NoSuma;
                // The reason is taken from the group's first row only, even when another row
                // caused the group.
                var motivo = grupoItem switch
                {
                    GrupoItemCifra.NoSuma => MotivoNoSuma(r.Renglon),
                    GrupoItemCifra.Excluido => MotivoExclusion(r.Renglon),
                    _ => null,
                };
                items.Add(FilaDeCfdi(r, grupoItem, cifra, motivo));
            }

            // Cancelled CFDI always get the Cancelado group and no reason, whatever their rows'
            // inclusion.
            foreach (var grupo in cancelados.Where(r => Pertenece(r, cifra)).GroupBy(r => r.Renglon.CfdiId))
                items.Add(FilaDeCfdi(grupo.First(), GrupoItemCifra.Cancelado, cifra, null));
        }
        else
        {
            // Here each matching row becomes its own entry, so a CFDI with two rows appears twice.
            foreach (var r in vigentes.Where(r => Pertenece(r, cifra)))
            {
                var grupo = ClasificadorCifrasIva.Suma(r.Renglon) ? GrupoItemCifra.Suma
                    : !r.Renglon.Incluir ? GrupoItemCifra.Excluido
                    : GrupoItemCifra.NoSuma;
                var motivo = grupo switch
                {
                    GrupoItemCifra.NoSuma => MotivoNoSuma(r.Renglon),
                    GrupoItemCifra.Excluido => MotivoExclusion(r.Renglon),
                    _ => null,
                };
                items.Add(Fila(r, cifra, grupo, motivo));
            }

            foreach (var r in cancelados.Where(r => Pertenece(r, cifra)))
                items.Add(Fila(r, cifra, GrupoItemCifra.Cancelado, null));
        }

        // OrderBy is stable, so entries tied on date and UUID keep insertion order, with current
        // rows ahead of cancelled ones.
        var ordenados = items.OrderBy(i => i.Renglon.Renglon.FechaFlujo)
            .ThenBy(i => i.Renglon.Renglon.Uuid).ToList();
        return new ListaCifraIva(cifra, ordenados);
    }

    private static ItemListaCifra Fila(RenglonIvaCfdi r, CifraIva cifra, GrupoItemCifra grupo, string? motivo)
    {
        // Without an MXN value, the amount, base and IVA stay null and only the group and reason
        // are shown.
        if (!TieneMxn(r.Renglon))
            return new ItemListaCifra(r, grupo, null, null, null, motivo);

        // Un renglón que no suma se muestra con la fracción completa.
        var renglonEfectivo = grupo == GrupoItemCifra.NoSuma
            ? r.Renglon with { Fraccion = 1m }
            : r.Renglon;

        // For a NoSuma row with Fraccion 0, such as a note on PPD without payment, forcing
        // Fraccion to 1 shows its full amount instead of zero.
        var (baseEsperada, ivaEsperado) = BaseEIva(renglonEfectivo, cifra);
        return new ItemListaCifra(r, grupo,
            ClasificadorCifrasIva.Importe(renglonEfectivo, cifra), baseEsperada, ivaEsperado, motivo);
    }

    private static ItemListaCifra FilaDeCfdi(RenglonIvaCfdi r, GrupoItemCifra grupo, CifraIva cifra, string? motivo)
    {
        if (!TieneMxn(r.Renglon))
            return new ItemListaCifra(r, grupo, null, null, null, motivo);

        // Expected base and IVA are 0 because these taxes are shown as the CFDI's whole amount.
        return new ItemListaCifra(r, grupo, ImpuestoDelCfdi(r, cifra), 0m, 0m, motivo);
    }

    /// <summary>IEPS o ISR retenido del CFDI.</summary>
    private static decimal ImpuestoDelCfdi(RenglonIvaCfdi r, CifraIva cifra) =>
        cifra == CifraIva.Ieps ? r.Ieps : r.IsrRetenido;

    /// <summary>
    /// A row has an MXN value only when it has an exchange rate and a valid equivalence.
    /// </summary>
    private static bool TieneMxn(RenglonIva r) => !r.SinTipoCambio && !r.EquivalenciaInvalida;

    private static string? MotivoSinMxn(RenglonIva r) =>
        r.SinTipoCambio ? "Sin tipo de cambio"
        : r.EquivalenciaInvalida ? "Equivalencia inválida"
        : null;

    /// <summary>
    /// A missing MXN value takes precedence; otherwise Fraccion 0 gives the PPD note, and any other
    /// fraction gives no reason.
    /// </summary>
    private static string? MotivoNoSuma(RenglonIva r) =>
        MotivoSinMxn(r)
        ?? (r.Fraccion == 0m ? "Nota sobre PPD sin pago" : null);

    private static string? MotivoExclusion(RenglonIva r)
    {
        var sinMxn = MotivoSinMxn(r);
        // The row's reason, or the default, gets the MXN reason appended after " · " when there is
        // one.
        return sinMxn is null
            ? r.MotivoExclusion ?? MotivoExcluido
            : $"{r.MotivoExclusion ?? MotivoExcluido} · {sinMxn}";
    }

    /// <summary>Base e IVA que esperaría la Determinación según el comportamiento de las columnas.</summary>
    public static (decimal baseEsperada, decimal ivaEsperado) BaseEIva(RenglonIva r, CifraIva cifra)
    {
        decimal I(CifraIva c) => ClasificadorCifrasIva.Importe(r, c);

        // Each figure maps to its base and tax pair; for example both Iva16 and Base16 give
        // (Base16, Iva16). IvaPagos pairs with BaseNeta, zero-rate and exempt bases carry no tax,
        // withheld IVA has no base, and IEPS, withheld ISR and any other figure give (0, 0).
        return cifra switch
        {
            CifraIva.Iva16 or CifraIva.Base16 => (I(CifraIva.Base16), I(CifraIva.Iva16)),
            CifraIva.Iva8 or CifraIva.Base8 => (I(CifraIva.Base8), I(CifraIva.Iva8)),
            CifraIva.IvaOtras or CifraIva.BaseOtras => (I(CifraIva.BaseOtras), I(CifraIva.IvaOtras)),
            CifraIva.Base0 => (I(CifraIva.Base0), 0m),
            CifraIva.BaseExenta => (I(CifraIva.BaseExenta), 0m),
            CifraIva.IvaNotas or CifraIva.BaseNotas => (I(CifraIva.BaseNotas), I(CifraIva.IvaNotas)),
            CifraIva.IvaPagos => (I(CifraIva.BaseNeta), I(CifraIva.IvaPagos)),
            CifraIva.IvaNeto or CifraIva.BaseNeta => (I(CifraIva.BaseNeta), I(CifraIva.IvaNeto)),
            CifraIva.IvaRetenido => (0m, I(CifraIva.IvaRetenido)),
            _ => (0m, 0m),
        };
    }
}
