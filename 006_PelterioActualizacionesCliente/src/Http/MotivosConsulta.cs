/*
 * Holds a single reason constant, with the same text as the API code.
 */
namespace Pelterio.Actualizaciones.Cliente.Http;

public static class MotivosConsulta
{
    public const string LicenciaVencida = "LicenciaVencida";
}
