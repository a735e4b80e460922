/*
 * Immutable record carrying one built accounting line: account code, Cargo flag, two amounts,
 * texts, application date, linked UUIDs and NodosPago associations.
 */
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Contabilizacion
{
    /// <summary>
    /// Record equality compares both lists by reference, so identical contents held in separate
    /// list instances make two movements unequal.
    /// </summary>
    public sealed record MovimientoArmado(PapelContable Papel, string CodigoCuenta,
                                                 bool Cargo, decimal Importe, decimal ImporteME, string Referencia,
                                                 string Concepto, string Segmento, Guid Guid, DateTime FechaAplicacion,
                                                 IReadOnlyList<string> UuidsAsociados,
                                                 IReadOnlyList<AsociacionNodoPago> NodosPago);
}
