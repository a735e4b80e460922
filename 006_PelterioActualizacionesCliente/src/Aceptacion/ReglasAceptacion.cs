/*
 * Decides whether a version manifest may be applied over the installed product version. It returns
 * null on acceptance, or the first rejection reason in a fixed order: unparsable version,
 * unparsable minimum, target not newer, then minimum not met.
 */
namespace Pelterio.Actualizaciones.Cliente.Aceptacion;

using Pelterio.Actualizaciones.Cliente.Contrato;

public static class ReglasAceptacion
{
    // `null` indica que el manifiesto puede aplicarse; cualquier otro valor es el
    // motivo legible del rechazo.
    public static string? Evaluar(ManifiestoVersion manifiesto, VersionProducto instalada)
    {
        if (!VersionProducto.TryParse(manifiesto.Version, out var objetivo))
        {
            return $"La versión {manifiesto.Version} no es válida.";
        }

        if (!VersionProducto.TryParse(manifiesto.VersionMinima, out var minima))
        {
            return $"La versión mínima {manifiesto.VersionMinima} no es válida.";
        }

        // Equal versions fail here too, so installed 2.1.0 and manifest 2.1.0 is rejected.
        if (objetivo <= instalada)
        {
            return $"La versión {objetivo} no es mayor que la instalada {instalada}.";
        }

        // Example: installed 2.1.0, manifest 2.3.0 with minimum 2.2.0 stops here.
        if (minima > instalada)
        {
            return $"La versión {objetivo} requiere tener instalada al menos {minima}.";
        }

        return null;
    }
}
