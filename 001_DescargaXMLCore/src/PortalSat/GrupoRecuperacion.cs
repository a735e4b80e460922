using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Grupo de faltantes que comparten tipo y ejercicio (y, si aplica, rango de periodos).
/// </summary>
/// <param name="Tipo">Tipo de documento.</param>
/// <param name="Ejercicio">Año del grupo; nulo en los tipos sin ejercicio.</param>
/// <param name="Faltantes">Documentos faltantes del grupo.</param>
/// <param name="Recuperables">Faltantes que aún pueden descargarse del portal.</param>
/// <param name="NoRecuperables">Faltantes que ya no pueden descargarse del portal.</param>
/// <param name="PeriodoDesde">Primer periodo del grupo; nulo si cubre el año entero.</param>
/// <param name="PeriodoHasta">Último periodo del grupo; nulo si cubre el año entero.</param>
public sealed record GrupoRecuperacion(
    TipoDocumentoPortalSat Tipo,
    int? Ejercicio,
    int Faltantes,
    int Recuperables,
    int NoRecuperables,
    int? PeriodoDesde = null,
    int? PeriodoHasta = null);
