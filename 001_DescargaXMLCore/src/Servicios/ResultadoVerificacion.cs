/*
 * Carries one verification's request status, its package ids, and a message.
 */
using System.Collections.Generic;

namespace DescargaXML.Core.Servicios;

public sealed record ResultadoVerificacion(
    EstadoSolicitudSat Estado,
    IReadOnlyList<string> IdsPaquetes,
    string Mensaje);
