using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Datos del tercero para el DIOT, propuestos por el sistema y que el capturista puede
/// revisar y corregir antes de generar el archivo.
/// </summary>
/// <param name="Region">Región de la tasa del 8% (frontera norte/sur); null si no aplica.</param>
/// <param name="NumIdFiscal">Solo para terceros extranjeros.</param>
/// <param name="NombreExtranjero">Solo para terceros extranjeros.</param>
/// <param name="Pais">Solo para terceros extranjeros; clave alfa‑3 del catálogo.</param>
/// <param name="Jurisdiccion">Solo para terceros extranjeros con país «ZZZ».</param>
/// <param name="EfectosFiscales">Efectos fiscales de las operaciones; última columna del archivo.</param>
/// <param name="OperacionPorRegimen">Operación sugerida por régimen fiscal.</param>
public sealed record DatosTerceroDiot(
    string Rfc,
    TipoTerceroDiot Tipo,
    RegionTasa8? Region,
    string? NumIdFiscal,
    string? NombreExtranjero,
    string? Pais,
    string? Jurisdiccion,
    string EfectosFiscales,
    IReadOnlyDictionary<string, string> OperacionPorRegimen);
