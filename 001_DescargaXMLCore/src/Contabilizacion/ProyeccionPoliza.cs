/*
 * Classifies a SAT grouping code such as "118.01" into an accounting role, and declares two small
 * records: a role with an optional SAT key, and the required and optional roles a CFDI expects.
 * The classifier reads the three-digit group first and looks at the subcode only for groups whose
 * meaning depends on it. Any code it cannot read falls back to Otro.
 */
namespace DescargaXML.Core.Contabilizacion;

public static class PapelesContables
{
    #region CLASSIFICACIÓN

    /// <summary>Clasifica un código agrupador SAT (p. ej. "118.01") en un papel contable. La subcuenta
    /// distingue IVA de IEPS, importación, retenidos, etc.</summary>
    public static PapelContable Clasificar(string? codigoAgrupador)
    {
        // Null, empty or blank input returns Otro rather than throwing.
        if (string.IsNullOrWhiteSpace(codigoAgrupador)) return PapelContable.Otro;
        // Splitting into at most two parts keeps everything after the first dot as the subcode, so
        // "216.10.01" gives sub "10.01", which matches no listed subcode and takes that group's
        // default, IsrRetenidoPorPagar.
        string[] partes = codigoAgrupador.Trim().Split('.', 2);
        string codigo = partes[0];
        string? sub = partes.Length > 1 ? partes[1] : null;
        bool numero(string c) => c.Length == 3 && c.All(char.IsAsciiDigit);
        // The group must be exactly three ASCII digits, so "1180" returns Otro and int.Parse below
        // always gets a valid number.
        if (!numero(codigo)) return PapelContable.Otro;
        int g = int.Parse(codigo, System.Globalization.CultureInfo.InvariantCulture);
        // Arms are tried in order, so the 701/702 guard must stay above the 701–799 range:
        // "702.02" gives DiferenciaCambiaria, while "702.05" or a bare "702" falls through to
        // Gasto.
        return g switch
        {
            101 or 102 => PapelContable.Banco,
            105 => PapelContable.Cliente,
            113 => sub switch
            {
                "01" => PapelContable.IvaRetenidoAFavor,
                "02" => PapelContable.IsrRetenidoAFavor,
                _ => PapelContable.ImpuestosAFavor,
            },
            118 => sub switch
            {
                "02" => PapelContable.IvaImportacionPagado,
                "03" or "04" => PapelContable.IepsAcreditablePagado,
                _ => PapelContable.IvaAcreditablePagado,
            },
            119 => sub switch
            {
                "02" => PapelContable.IvaImportacionPendiente,
                "03" or "04" => PapelContable.IepsAcreditablePendiente,
                _ => PapelContable.IvaAcreditablePendiente,
            },
            >= 151 and <= 171 => PapelContable.ActivoFijo,
            201 or 202 => PapelContable.Proveedor,
            205 => PapelContable.Acreedor,
            208 => sub == "02" ? PapelContable.IepsTrasladadoCobrado : PapelContable.IvaTrasladadoCobrado,
            209 => sub == "02" ? PapelContable.IepsTrasladadoNoCobrado : PapelContable.IvaTrasladadoNoCobrado,
            210 or 211 or 213 => PapelContable.ObligacionNomina,
            216 => sub switch
            {
                "10" => PapelContable.IvaRetenidoPorPagar,
                "11" => PapelContable.ObligacionNomina,
                "12" => PapelContable.Otro,
                _ => PapelContable.IsrRetenidoPorPagar,
            },
            >= 401 and <= 403 => PapelContable.Ingreso,
            >= 500 and <= 699 => PapelContable.Gasto,
            701 or 702 when sub is "01" or "02" or "03" => PapelContable.DiferenciaCambiaria,
            >= 701 and <= 799 => PapelContable.Gasto,
            _ => PapelContable.Otro,
        };
    }
    #endregion
}

/// <summary>Un papel contable asignado, con su clave SAT opcional.</summary>
public sealed record PapelAsignado(PapelContable Papel, string? ClaveSat = null);

/// <summary>Los papeles que espera un CFDI: los que debe traer (<paramref name="Obligatorios"/>) y los que
/// puede traer (<paramref name="Opcionales"/>).</summary>
public sealed record PapelesCfdi(IReadOnlyList<PapelContable> Obligatorios, IReadOnlyList<PapelContable> Opcionales);
