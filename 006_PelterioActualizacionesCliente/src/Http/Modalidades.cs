/*
 * Holds a single mode constant whose text value is ahora.
 */
namespace Pelterio.Actualizaciones.Cliente.Http;

public static class Modalidades
{
    public const string Ahora = "ahora";
}
