using System;
using System.Collections.Generic;

namespace DescargaXML.Core.VisorSat;

/// <summary>Consulta de facturas SAT con sus fechas de corte y de generación y las filas del visor.</summary>
public sealed record ConsultaFacturasLeida(
    DateOnly? FechaCorte,
    DateOnly? FechaGeneracion,
    IReadOnlyList<FilaVisorFactura> Filas,
    string Tipo = "");
