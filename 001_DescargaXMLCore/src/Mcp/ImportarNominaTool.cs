/*
 * Declares immutable value records: a summary with a receipt count and decimal totals, a
 * per-employee row that nests that summary, and a per-concept row with counts and amounts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

public sealed record ResumenNominaMcp(
    int Recibos, decimal Gravadas, decimal Exentas, decimal OtrosPagos,
    decimal IsrRetenido, decimal Imss, decimal OtrasDeducciones, decimal Subsidio,
    decimal Percepciones, decimal Deducciones, decimal Neto);

/// <summary>
/// Each employee row reuses the summary record, so its totals have the same fields as the overall
/// summary.
/// </summary>
public sealed record FilaEmpleadoNominaMcp(
    string Rfc, string Nombre, string NumEmpleado, string Grupo,
    string RegistroPatronal, ResumenNominaMcp Resumen);

/// <summary>
/// Keeps employee and receipt counts apart from the three decimal amounts.
/// </summary>
public sealed record FilaConceptoNominaMcp(
    string Seccion, string Tipo, string Concepto, int Empleados, int Recibos,
    decimal Gravado, decimal Exento, decimal Importe);
