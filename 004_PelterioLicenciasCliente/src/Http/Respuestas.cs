using Pelterio.Licencias.Cliente.Contrato;

namespace Pelterio.Licencias.Cliente.Http;

/// <summary>Cuerpo de un POST <c>/v1/registro</c>.</summary>
public sealed record SolicitudRegistro(
    string Huella,
    string NombreEquipo,
    string Version,
    int EmpresasActivas);

/// <summary>Cuerpo de la respuesta del servidor al registro.</summary>
public sealed record RespuestaRegistro(SobreRegistro Registro);

/// <summary>
/// Cuerpo de error devuelto por <c>/v1/registro</c> cuando la petición no
/// puede atenderse (capacidad agotada, etc.).
/// </summary>
/// <param name="Codigo">Código estable para discriminar el caso.</param>
/// <param name="Mensaje">Texto legible por un técnico.</param>
public sealed record ErrorApi(string Codigo, string Mensaje);
