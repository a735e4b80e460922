/*
 * Filter inputs for the IEPS review: companies, date range, counterparties, error and state
 * filters, and an optional UUID.
 */
namespace DescargaXML.Core.Reportes.Ieps;

using System.Collections.Generic;
using System;

public sealed record ParametrosRevisionIeps(IReadOnlyList<int> EmpresaIds, DateTime Desde, DateTime Hasta, SeleccionLista Contrapartes, bool SoloErrores = true, IReadOnlyCollection<EstadoRevisionIeps>? Estados = null, string? Uuid = null);
