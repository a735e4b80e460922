using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Conteos de claves de validacion del periodo: cuantos CFDIs de cada clave
/// no han sido marcados como revisados o ya lo estan, en el
/// periodo y en el ejercicio completo.
/// </summary>
public sealed record ResumenValidacionesMcp(
    int EmpresaId,
    int Ejercicio,
    int? Mes,
    string Lado,
    IReadOnlyList<ClaveValidacionMcp> Claves);

/// <summary>
/// One Claves entry per validation key; its four counts split matching CFDIs by review state, in
/// the period and the whole fiscal year.
/// </summary>
public sealed record ClaveValidacionMcp(
    string Clave,
    string Nombre,
    string Descripcion,
    string Aviso,
    bool SinConstancia,
    int SinRevisarPeriodo,
    int RevisadosPeriodo,
    int SinRevisarEjercicio,
    int RevisadosEjercicio);
