namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>Dónde nació un renglón del cálculo de IVA</summary>
public enum OrigenRenglonIva
{
    /// <summary>
    /// General is zero, the origin of an unset row.
    /// </summary>
    General = 0,

    Importacion = 1
}
