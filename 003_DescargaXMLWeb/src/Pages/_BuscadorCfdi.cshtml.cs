namespace DescargaXML.Web.Pages;

/// <summary>
/// Qué filtros trae el buscador de CFDI. Otro buscador de la misma forma (por ejemplo, el de
/// un proveedor) pasa Ninguno y no los muestra.
/// </summary>
[Flags]
public enum FiltrosDisponibles
{
    /// <summary>
    /// Every value is its own bit, so a new filter takes the next free bit.
    /// </summary>
    Ninguno         = 0,
    MetodoPago      = 0b00_0000_0001,
    FormaPago       = 0b00_0000_0010,
    TipoComprobante = 0b00_0000_0100,
    RfcContraparte  = 0b00_0000_1000,

    /// <summary>Vigente o cancelado (vigente incluye cancelación en trámite).</summary>
    Estatus         = 0b00_0001_0000,

    Contabilizado   = 0b00_0010_0000,

    /// <summary>Uso CFDI (G01, I08, P01...), con el catálogo del SAT.</summary>
    UsoCfdi         = 0b00_0100_0000,

    /// <summary>¿Tiene documento la celda del catálogo? Sí / No.</summary>
    Documento       = 0b00_1000_0000,

    Todos           = MetodoPago | FormaPago | TipoComprobante | RfcContraparte | Estatus
                    | UsoCfdi,
}
