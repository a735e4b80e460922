using DescargaXML.Core.Dominio;
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Record equality compares NotasPpd by reference, so lists with identical contents still differ.
/// </summary>
public sealed record DeterminacionMes(
    ResultadoDeterminacion? Resultado,                 // null si no hubo análisis ni cierre
    IReadOnlyList<NotaPpdAnalizada> NotasPpd,
    bool Cerrado,
    int? Version,
    DeterminacionIva? Cierre,
    // Indica que se intentó analizar y no se encontró ninguna serie PT del negocio.
    // Distinto a "no se intentó".
    bool SinResultado = false
);
