namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Periodo de vigencia de un régimen fiscal del catálogo SAT c_RegimenFiscal.
/// Registro puro (sin dependencias de infraestructura).
/// </summary>
public sealed record RegimenVigente(
    string Clave,                 // Clave del régimen SAT (p.ej. "605", "616")
    DateOnly FechaInicio,         // Inicio de vigencia del régimen en el catálogo
    DateOnly? FechaFin)           // Fin de vigencia del régimen; null = aún vigente
{
    /// <summary>
    /// Indica si el régimen está vigente en la fecha indicada (ventana inclusiva
    /// en ambos extremos; <see cref="FechaFin"/> null = vigencia sin vencimiento).
    /// </summary>
    public bool VigenteEn(DateTime fecha)
    {
        // Drops the time of day, so any moment on FechaFin itself, such as 23:59, still counts as
        // inside the window.
        var d = DateOnly.FromDateTime(fecha);
        // The null check is needed because a lifted comparison against null is false, which would
        // make an open-ended régimen never valid.
        return FechaInicio <= d && (FechaFin == null || FechaFin >= d);
    }
}
