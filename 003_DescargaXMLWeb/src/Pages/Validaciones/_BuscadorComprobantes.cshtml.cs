namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>
/// Qué acota el alcance de la validación del SAT. El Web Service exige, junto a los CFDI,
/// o el UUID o el periodo de un año completo (del 1 de enero al 31 de diciembre): un rango
/// de otros meses no se puede mandar.
/// </summary>
public enum AlcanceValidacion
{
    /// <summary>Otra fecha cualquiera.</summary>
    Periodo,

    /// <summary>Un año completo: el servicio lo acepta como enero-diciembre.</summary>
    Ejercicio,
}
