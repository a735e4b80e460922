/*
 * Immutable record holding one activity entry for display, compared by value.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Origen is optional and defaults to OrigenActividad.Web when the caller omits it.
/// </summary>
public sealed record ActividadVista(
    DateTime FechaUtc,
    string NombreUsuario,
    TipoActividadPendiente Tipo,
    string Texto,
    OrigenActividad Origen = OrigenActividad.Web);
