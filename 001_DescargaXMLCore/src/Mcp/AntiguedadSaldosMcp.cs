using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Proyección de la pregunta "¿a quién le debemos?" / "¿quién nos debe?": facturación pendiente
/// ordenada por vencimiento, con días vencidos, agrupada y desglosada por moneda.
/// </summary>
/// <param name="EmpresaId">Empresa consultada.</param>
/// <param name="Rfc">RFC de la empresa.</param>
/// <param name="Lado">
/// <c>"cobrar"</c> (CxC, cliente) o <c>"pagar"</c> (CxP, proveedor).
/// </param>
/// <param name="FechaCorte">
/// Fecha de corte: días vencidos y buckets se calculan contra este día (hoy si el caller no
/// indicó otra).
/// </param>
/// <param name="Criterios">
/// Cómo se contó "pendiente": fecha aplicada, qué documentos cuentan, etc.
/// </param>
/// <param name="Avisos">Condiciones de permiso/coherencia que acotan la respuesta.</param>
/// <param name="Totales">Por moneda.</param>
/// <param name="Renglones">
/// Acumulados por moneda; cada uno lleva el desglose por bucket en sus columnas tipadas.
/// </param>
public sealed record AntiguedadSaldosMcp(
    int EmpresaId,
    string Rfc,
    string Lado,
    DateOnly FechaCorte,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<TotalAntiguedadMcp> Totales,
    RenglonesMcp<RenglonAntiguedadMcp> Renglones);
