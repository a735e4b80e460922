namespace Pelterio.Licencias.Cliente.Http;

/// <summary>
/// Rutas de la API v1. Mantener en línea con la API del servicio.
/// </summary>
public static class RutasApi
{
    /// <summary>
    /// These are relative paths with no leading slash, so they append to HttpClient.BaseAddress.
    /// That base must end in '/' or its last segment is replaced.
    /// </summary>
    public const string Activaciones = "api/v1/activaciones";
    public const string Renovaciones = "api/v1/renovaciones";
    /// <summary>Registro del trial («Probar gratis»).</summary>
    public const string Registros = "api/v1/registros";
}

/// <summary>
/// Códigos de rechazo del contrato de error (<c>{"codigo":…}</c>), sobre los que
/// el cliente puede ramificar.
/// </summary>
public static class CodigosApi
{
    public const string ClaveInvalida = "clave_invalida";
    public const string Revocada = "revocada";
    public const string Vencida = "vencida";
    public const string VinculadaOtroEquipo = "vinculada_otro_equipo";
    public const string CredencialInvalida = "credencial_invalida";
    public const string EquipoLiberado = "equipo_liberado";
    public const string DemasiadosIntentos = "demasiados_intentos";
    public const string SolicitudInvalida = "solicitud_invalida";
}
