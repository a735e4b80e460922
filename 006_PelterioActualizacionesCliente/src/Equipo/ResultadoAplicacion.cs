/*
 * Outcome of applying one version: report status, message, backup locations, finish time and
 * optional local detail.
 */
using Pelterio.Actualizaciones.Cliente.Http;
using System;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

public sealed record ResultadoAplicacion(
    string Version,
    EstadoReporte Estado,
    string Mensaje,
    string? RutaRespaldoBase,
    string CarpetaRespaldos,
    DateTimeOffset TerminadoUtc,
    string? DetalleLocal = null);
