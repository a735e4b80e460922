using System;
using System.Collections.Generic;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Elemento pendiente para MCP (IDs + texto ya resuelto, no IDs pelones).
/// </summary>
public sealed record DetallePendienteMcp(
    int Id,
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    TipoPendiente Tipo,
    int? Ejercicio,
    int? Periodo,
    SeveridadPendiente Severidad,
    string Motivo,
    string Titulo,
    string Estado,
    DateOnly? PospuestoHasta,
    DateOnly? Vencimiento,
    bool Vencido,
    int? ResponsableId,
    string? Responsable,
    IReadOnlyList<ActividadVista> Historial,
    int Marca);

/// <summary>
/// Respuesta estándar para confirmar una acción (crear/cerrar) de un pendiente o empresa.
/// </summary>
public sealed record AccionPendienteMcp(
    bool Ok,
    string Mensaje,
    int? EmpresaId,
    int Marca);
