/*
 * Collects the error code strings that the API returns, so callers compare against shared
 * constants rather than literals.
 */
namespace Pelterio.Actualizaciones.Cliente.Http;

// Códigos de error del API.
public static class CodigosApi
{
    public const string CredencialInvalida = "credencial_invalida";
    public const string Revocada = "revocada";
    public const string EquipoLiberado = "equipo_liberado";
    public const string VinculadaOtroEquipo = "vinculada_otro_equipo";
    public const string SolicitudInvalida = "solicitud_invalida";
    public const string VersionNoDisponible = "version_no_disponible";
    public const string VersionNoEncontrada = "version_no_encontrada";
    public const string ArchivoNoEncontrado = "archivo_no_encontrado";
    /// <summary>
    /// Unlike the snake_case codes above, this one is PascalCase, and it has the same text as
    /// MotivosConsulta.LicenciaVencida.
    /// </summary>
    public const string LicenciaVencida = "LicenciaVencida";
}
