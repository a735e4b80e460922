using System;
using System.Collections.Generic;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Tarjeta del tablero. Lleva lo generado (de la semilla o recurrente) y lo editable del usuario:
/// responsable y horas.
/// </summary>
public sealed record TarjetaPendiente(
    int Id,
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    TipoPendiente Tipo,
    int? Ejercicio,
    int? Periodo,
    SeveridadPendiente Severidad,
    string Motivo,
    string? Enlace,
    EstadoPendiente Estado,
    DateOnly? PospuestoHasta,
    bool Pospuesto,
    DateOnly? Vencimiento,
    bool Vencido,
    DateTime PrimeraVezUtc,
    DateTime? ResueltoUtc,
    DateTime? CerradoUtc,
    string? Titulo = null,
    int? RecurrenteId = null,
    decimal Horas = 0m,
    int? ResponsableId = null,
    string? Responsable = null,
    string? Clave = null)
{
    /// <summary>
    /// Columna a la que pertenece la tarjeta. Una tarjeta resuelta por el usuario o cerrada del todo
    /// va a la derecha (Resuelto / Cerrado); una pospuesta a Pospuesto; el resto, a Por atender.
    /// </summary>
    public ColumnaEstado ColumnaEstado => Estado switch
    {
        EstadoPendiente.ResueltoPorUsuario => ColumnaEstado.Resuelto,
        EstadoPendiente.Cerrado => ColumnaEstado.Cerrado,
        _ => Pospuesto ? ColumnaEstado.Pospuesto : ColumnaEstado.PorAtender,
    };
}

/// <summary>
/// Una columna renderizada: sus tarjetas y el conteo total de la columna.
/// </summary>
public sealed record ColumnaVista(
    ColumnaEstado Columna,
    string Titulo,
    int Total,
    IReadOnlyList<TarjetaPendiente> Tarjetas);

/// <summary>
/// Categoría de pendientes: los tipos que agrupa una columna del tablero y cuántos hay.
/// </summary>
public sealed record CategoriaPendientes(
    ColumnaTablero Columna,
    string Titulo,
    IReadOnlyList<TipoPendiente> Tipos,
    int Cantidad);
