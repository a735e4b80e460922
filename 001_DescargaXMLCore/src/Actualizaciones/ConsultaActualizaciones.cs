/*
 * Two immutable records that hold the result of an update query and of an approval.
 */
using Pelterio.Actualizaciones.Cliente.Http;

namespace DescargaXML.Core.Actualizaciones;

public sealed record ConsultaActualizaciones(
    EstadoConsulta Estado,
    RespuestaConsulta? Respuesta,
    string? Error);

public sealed record ResultadoAprobacion(bool Exito, string? Error);
