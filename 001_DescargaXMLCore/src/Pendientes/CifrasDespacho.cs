/*
 * Computes dispatch counts for open pending items as of a given day. Open items postponed past
 * today are set aside: Pospuestos counts them, and every other count uses only the remaining open
 * items.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

public sealed record CifrasDespacho(int Abiertos, int Empresas, int Altas, int Vencidos, int VencenSemana,
    int SinResponsable, int Pospuestos, int AtenderPrimero)
{
    public static CifrasDespacho Calcular(IEnumerable<PendienteCliente> pendientes, DateOnly hoy)
    {
        bool Pospuesto(PendienteCliente p) => p.PospuestoHasta is { } d && d > hoy;
        var abiertos = pendientes.Where(p => p.Estado == EstadoPendiente.Abierto).ToList();
        var actuales = abiertos.Where(p => !Pospuesto(p)).ToList();
        return new CifrasDespacho(actuales.Count, actuales.Select(p => p.EmpresaId).Distinct().Count(),
            actuales.Count(p => p.Severidad == SeveridadPendiente.Alta),
            actuales.Count(p => p.Vencimiento is { } v && v < hoy),
            actuales.Count(p => p.Vencimiento is { } v && v >= hoy && v <= hoy.AddDays(6)),
            actuales.Count(p => p.ResponsableId == null),
            abiertos.Count(Pospuesto),
            actuales.Count(p => PrioridadPendientes.AtenderPrimero(p, hoy)));
    }
}
