using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>Una opción de conciliación: los UUIDs que cubren el movimiento y la contraparte de su póliza.</summary>
public sealed record OpcionConciliacion(IReadOnlyList<string> Uuids, string RfcContraparte);

/// <summary>Resultado para un movimiento del estado de cuenta.</summary>
public sealed record MovimientoConciliado(int Indice, MovimientoEstadoCuenta Movimiento,
    EstadoConciliacionMovimiento Estado, IReadOnlyList<string> Uuids,
    PolizaConciliada Poliza, IReadOnlyList<OpcionConciliacion> Opciones, string Motivo);

/// <summary>Resultado completo de una conciliación.</summary>
public sealed record ResultadoConciliacion(IReadOnlyList<MovimientoConciliado> Movimientos,
    IReadOnlyList<CandidatoPago> PagosSinMovimiento, IReadOnlyList<string> Avisos)
{
    /// <summary>Cuántos movimientos tiene cada estado.</summary>
    public IReadOnlyDictionary<EstadoConciliacionMovimiento, int> Totales =>
        Enum.GetValues<EstadoConciliacionMovimiento>().ToDictionary(e => e, e => Movimientos.Count(m => m.Estado == e));
}
