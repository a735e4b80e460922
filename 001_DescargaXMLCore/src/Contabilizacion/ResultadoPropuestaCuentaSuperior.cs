using System.Collections.Generic;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Resultado de la propuesta de cuenta superior: la propuesta elegida (o null), cómo se
/// obtuvo (<see cref="OrigenCuentaSuperior"/>), lo que faltó, y el menú completo de candidatas.
/// </summary>
public sealed record ResultadoPropuestaCuentaSuperior(
    CandidataCuentaSuperior? Elegida,
    OrigenCuentaSuperior Origen,
    string Faltante,
    IReadOnlyList<CandidataCuentaSuperior> Menu);
