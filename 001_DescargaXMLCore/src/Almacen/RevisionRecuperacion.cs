using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Almacen;

/// <summary>PDF del almacén que falta, con su ubicación y si puede recuperarse.</summary>
public sealed record PdfFaltante(
    int ArchivoId,
    TipoArchivoAlmacen Tipo,
    TipoDocumentoPortalSat Documento,
    int? Ejercicio,
    int? Periodo,
    bool Recuperable);

/// <summary>Resultado de revisar las piezas faltantes, agrupadas para su recuperación.</summary>
public sealed record RevisionRecuperacion(
    IReadOnlyList<GrupoRecuperacion> Grupos,
    int Faltantes,
    int Recuperables,
    int NoRecuperables,
    bool EfirmaCompleta,
    bool PlanVivo)
{
    /// <summary>¿Se pueden crear solicitudes para recuperar las piezas?</summary>
    public bool PuedeProgramar => Recuperables > 0 && EfirmaCompleta && !PlanVivo;

    /// <summary>¿Se pueden clasificar las piezas que el SAT no respalda?</summary>
    public bool PuedeMarcar => Recuperables == 0 && NoRecuperables > 0 && !PlanVivo;
}
