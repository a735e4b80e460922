/*
 * Immutable record holding one evaluation's source, name, success flag and message; UltimaUtc is
 * nullable, so it can be absent.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

public sealed record EvaluacionVista(
    FuentePendientes Fuente,
    string Nombre,
    DateTime? UltimaUtc,
    bool Exito,
    string Mensaje);
