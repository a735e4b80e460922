using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

public sealed partial class ServicioEliminacionEmpresa
{
    /// <summary>
    /// Por qué la empresa no se puede borrar todavía: una descarga del SAT (CFDI, folio o
    /// retenciones) que sigue en curso. Null si no hay ninguna. Un lote más viejo que
    /// <see cref="DuracionMaximaTrabajo"/> se da por abandonado y no cuenta.
    /// </summary>
    public async Task<string?> MotivoTrabajoEnCursoAsync(int empresaId, CancellationToken ct)
    {
        var desde = _reloj.GetUtcNow().UtcDateTime - DuracionMaximaTrabajo;
        var lotes = await _db.Lotes.AsNoTracking()
            .Where(l => l.EmpresaId == empresaId && l.CreadoUtc >= desde
                && (l.Estado == EstadoLote.Pendiente || l.Estado == EstadoLote.Solicitado
                    || l.Estado == EstadoLote.EnProceso || l.Estado == EstadoLote.Listo))
            .Select(l => l.Modalidad)
            .ToListAsync(ct);
        if (lotes.Contains(ModalidadSolicitud.Folio))
            return "Hay una descarga por folio en curso para esta empresa. Espera a que termine y vuelve a pedir la eliminación.";
        if (lotes.Count > 0)
            return "Hay una descarga del SAT en curso para esta empresa. Espera a que termine y vuelve a pedir la eliminación.";

        var retenciones = await _db.LotesRetenciones.AsNoTracking()
            .AnyAsync(l => l.EmpresaId == empresaId && l.CreadoUtc >= desde
                && (l.Estado == EstadoLote.Pendiente || l.Estado == EstadoLote.Solicitado
                    || l.Estado == EstadoLote.EnProceso || l.Estado == EstadoLote.Listo), ct);
        return retenciones
            ? "Hay una descarga de retenciones en curso para esta empresa. Espera a que termine y vuelve a pedir la eliminación."
            : null;
    }
}
