/*
 * Picks an IIS site. A case-insensitive match on the preferred name wins even when it has no path.
 */
using DescargaXML.Certificados.Infraestructura;

namespace DescargaXML.Certificados.Logica;

public static class SeleccionSitioIis
{
    public static SitioElegido? Elegir(
        string? preferido,
        IReadOnlyList<(string Nombre, string? Ruta)> sitios,
        Func<string, bool> tieneInstalacion)
    {
        foreach ((string nombreSitio, string? rutaSitio) in sitios)
        {
            if (string.Equals(nombreSitio, preferido, StringComparison.OrdinalIgnoreCase))
                return new SitioElegido(nombreSitio, rutaSitio);
        }

        List<(string Nombre, string? Ruta)> validos = [.. sitios.Where(s => s.Ruta != null && tieneInstalacion(s.Ruta))];
        // Otherwise there must be exactly one site whose path the callback reports as having an
        // installation. Zero or several give null.
        if (validos.Count != 1)
            return null;

        (string nombre, string? ruta) = validos[0];
        return new SitioElegido(nombre, ruta);
    }
}
