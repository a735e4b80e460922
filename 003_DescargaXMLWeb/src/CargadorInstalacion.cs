/*
 * Loads the installation file, when it exists, into configuration as an in-memory collection built
 * with the given protector, returning false when there is no installation.
 */
using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using Microsoft.Extensions.Configuration;

namespace DescargaXML.Web;

public static class CargadorInstalacion
{
    public static bool Aplicar(IConfigurationBuilder configuracion, UbicacionInstalacion ubicacion, ISecretProtector protector)
    {
        if (!ubicacion.Existe) return false;
        try
        {
            var leida = ConfiguracionInstalacion.Leer(ubicacion.Ruta);
            var valores = leida.ValoresConfiguracion(protector);
            configuracion.AddInMemoryCollection(valores);
            return true;
        }
        catch (InvalidDataException ex)
        {
            // Unreadable installation data stops startup with this message; other exceptions pass
            // through unchanged.
            throw new InvalidOperationException($"Control Agent no puede arrancar: {ex.Message}", ex);
        }
    }
}
