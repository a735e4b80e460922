using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Pendientes;

/// <summary>Un día del mozaico: número, si cae en el mes y su carga (tarjeta densa). </summary>
public sealed record DiaCalendario(
    DateOnly Fecha, bool DelMes, bool EsHoy,
    IReadOnlyList<TarjetaPendiente> Pendientes);

/// <summary>
/// Mes de la vista «Mes»: el mozaico de días, cada uno con sus propios pendientes.
/// </summary>
public sealed record CalendarioVista(
    int Anio, int Mes, DateOnly Hoy,
    IReadOnlyList<DiaCalendario> Dias);
