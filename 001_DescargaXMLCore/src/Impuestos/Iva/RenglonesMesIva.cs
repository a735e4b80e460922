using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Renglones analizados de un mes, preparados para exportar a Excel.
/// </summary>
public sealed record RenglonesMesIva(
    int Anio,
    int Mes,
    IReadOnlyList<RenglonIvaCfdi> Renglones,
    IReadOnlyList<NotaPpdAnalizada> NotasPpd,
    IReadOnlyList<AvisoIva> Avisos);

/// <summary>
/// Un CFDI que emitido en un mes se reportó tarde.
/// </summary>
public sealed record LlegadaTarde(
    int CfdiId,
    string Uuid,
    string Tipo,
    DateTime FechaFlujo,
    decimal Iva,
    bool Cancelado);
