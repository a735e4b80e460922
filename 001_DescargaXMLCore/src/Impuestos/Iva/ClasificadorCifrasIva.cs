namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Punto único de "¿este comprobante se SUMA?" y "¿caracteriza a esta
/// tarjeta?": los totales de la tarjeta y el filtrado del listado comparten
/// este cálculo, para que nunca puedan discrepar.
/// </summary>
public static class ClasificadorCifrasIva
{
    /// <summary>
    /// These are the same inclusion tests as the calculator's, plus two more: only rows read from
    /// files and with a nonzero Fraccion are summed.
    /// </summary>
    public static bool Suma(RenglonIva r) =>
        r.Incluir && !r.SinTipoCambio && !r.EquivalenciaInvalida
        && r.Origen == OrigenRenglonIva.General
        && r.Fraccion != 0;

    /// <summary>Importe del comprobante en la cifra indicada.</summary>
    public static decimal Importe(RenglonIva r, CifraIva cifra)
    {
        // Rows from any other origin give 0 for every figure, which matches Suma rejecting them.
        if (r.Origen != OrigenRenglonIva.General)
            return 0;

        // Any type code other than I, P or E gets 0 in the IVA figures. Base figures exclude only
        // E, so such a row still shows its bases.
        var esIngreso = r.Tipo == "I";
        var esPago = r.Tipo == "P";
        var esEgreso = r.Tipo == "E";
        var baseComun = r.Base16 + r.Base8 + r.BaseOtras + r.Base0 + r.BaseExenta;

        // The "Notas" figures are positive for credit notes, and the "Neta" figures subtract them.
        // Example: income IVA 160 and a credit note with IVA 16 and Fraccion 1 net to 144.
        return cifra switch
        {
            CifraIva.Iva16 => esIngreso ? r.Iva16 : 0,
            CifraIva.Iva8 => esIngreso ? r.Iva8 : 0,
            CifraIva.IvaOtras => esIngreso ? r.IvaOtras : 0,
            CifraIva.IvaPagos => esPago ? r.IvaTrasladado : 0,
            // Notas de crédito: el IVA se multiplica por la fracción.
            CifraIva.IvaNotas => esEgreso ? r.IvaTrasladado * r.Fraccion : 0,
            CifraIva.IvaNeto => esIngreso || esPago ? r.IvaTrasladado
                : esEgreso ? -r.IvaTrasladado * r.Fraccion : 0,
            CifraIva.IvaRetenido => r.IvaRetenido * r.Signo * r.Fraccion,
            CifraIva.Base16 => esEgreso ? 0 : r.Base16,
            CifraIva.Base8 => esEgreso ? 0 : r.Base8,
            CifraIva.BaseOtras => esEgreso ? 0 : r.BaseOtras,
            CifraIva.Base0 => esEgreso ? 0 : r.Base0,
            CifraIva.BaseExenta => esEgreso ? 0 : r.BaseExenta,
            CifraIva.BaseNotas => esEgreso ? baseComun * r.Fraccion : 0,
            CifraIva.BaseNeta => esEgreso ? -baseComun * r.Fraccion : baseComun,
            _ => 0
        };
    }

    /// <summary>
    /// ¿El CFDI lleva ESTA cifra en este mismo renglón? (para marcar las
    /// tarjetas a las que pertenece).
    /// </summary>
    public static bool Pertenece(RenglonIva r, CifraIva cifra)
    {
        // This tests presence, not amount. Fraccion and Signo are not consulted, so a row with
        // Fraccion 0 still marks its cards.
        if (r.Origen != OrigenRenglonIva.General)
            return false;

        var esIngreso = r.Tipo == "I";
        var esPago = r.Tipo == "P";
        var esEgreso = r.Tipo == "E";
        var baseComun = r.Base16 != 0 || r.Base8 != 0 || r.BaseOtras != 0
                        || r.Base0 != 0 || r.BaseExenta != 0;

        // A rate card also claims income rows that have a base at that rate but zero IVA.
        return cifra switch
        {
            CifraIva.Iva16 => esIngreso && (r.Iva16 != 0 || r.Base16 != 0),
            CifraIva.Iva8 => esIngreso && (r.Iva8 != 0 || r.Base8 != 0),
            CifraIva.IvaOtras => esIngreso && (r.IvaOtras != 0 || r.BaseOtras != 0),
            CifraIva.IvaPagos => esPago && r.IvaTrasladado != 0,
            CifraIva.IvaNotas => esEgreso && r.IvaTrasladado != 0,
            CifraIva.IvaNeto => r.IvaTrasladado != 0,
            CifraIva.IvaRetenido => r.IvaRetenido != 0,
            CifraIva.Base16 => !esEgreso && r.Base16 != 0,
            CifraIva.Base8 => !esEgreso && r.Base8 != 0,
            CifraIva.BaseOtras => !esEgreso && r.BaseOtras != 0,
            CifraIva.Base0 => !esEgreso && r.Base0 != 0,
            CifraIva.BaseExenta => !esEgreso && r.BaseExenta != 0,
            CifraIva.BaseNotas => esEgreso && baseComun,
            CifraIva.BaseNeta => baseComun,
            _ => false
        };
    }
}
