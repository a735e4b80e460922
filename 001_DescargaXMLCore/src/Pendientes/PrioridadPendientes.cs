using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Qué pendientes debe mirar primero quien llega a operar, y por qué.
/// <para>
/// La pantalla Pendientes muestra por defecto solo lo que conviene trabajar esta semana: los de
/// severidad alta y los que ya vencen o vencen pronto. El resto siguen ahí, marcados con su
/// vencimiento –nunca se esconden–, así que se pueden abrir cuando toque.
/// </para>
/// <para>
/// Se centraliza en un método estático para que todos los que lo usan apliquen el mismo criterio.
/// </para>
/// </summary>
public static class PrioridadPendientes
{
    /// <summary>
    /// ¿Se atiende primero? Abierto, y severidad alta o vencimiento que llega o venció.
    /// </summary>
    /// <param name="pospuestoHasta">
    /// No se cuenta como prioritario aunque sea de severidad alta y su vencimiento haya llegado:
    /// el responsable dijo que lo mira luego, y meterlo en «Atención requerida» contradice esa
    /// decisión en la misma pantalla.
    /// </param>
    public static bool AtenderPrimero(
        EstadoPendiente estado,
        DateOnly? pospuestoHasta,
        SeveridadPendiente severidad,
        DateOnly? vencimiento,
        DateOnly hoy)
    {
        if (estado != EstadoPendiente.Abierto)
        {
            return false;
        }

        // A postponement only counts while its date is still ahead. On the date itself the item
        // becomes eligible again.
        if (pospuestoHasta is { } posponer && posponer > hoy)
        {
            return false;
        }

        // This check comes after the postponement check, so a postponed high-severity item stays
        // out.
        if (severidad == SeveridadPendiente.Alta)
        {
            return true;
        }

        // The horizon is seven days including today. With hoy = 10 March, anything due up to 16
        // March, or already overdue, qualifies. An item with no due date only qualifies through
        // high severity.
        return vencimiento is { } v && v <= hoy.AddDays(6);
    }

    /// <inheritdoc cref="AtenderPrimero(EstadoPendiente,DateOnly?,SeveridadPendiente,DateOnly?,DateOnly)"/>
    public static bool AtenderPrimero(TarjetaPendiente t, DateOnly hoy) =>
        AtenderPrimero(t.Estado, t.PospuestoHasta, t.Severidad, t.Vencimiento, hoy);

    /// <inheritdoc cref="AtenderPrimero(EstadoPendiente,DateOnly?,SeveridadPendiente,DateOnly?,DateOnly)"/>
    public static bool AtenderPrimero(PendienteCliente p, DateOnly hoy) =>
        AtenderPrimero(p.Estado, p.PospuestoHasta, p.Severidad, p.Vencimiento, hoy);
}
