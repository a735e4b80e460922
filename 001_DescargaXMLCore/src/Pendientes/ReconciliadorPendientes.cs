using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Empata lo detectado contra los pendientes ya guardados de una empresa y devuelve los que se
/// abren por primera vez.
/// <para>
/// No consulta ni escribe en la base. Recibe lo detectado y lo guardado, actualiza lo guardado
/// y devuelve los pendientes nuevos. Los guarda el llamador.
/// </para>
/// </summary>
public static class ReconciliadorPendientes
{
    /// <summary>Largo máximo del motivo.</summary>
    public const int MaxMotivo = 500;

    /// <summary>Largo máximo del enlace.</summary>
    public const int MaxEnlace = 400;

    /// <summary>
    /// Actualiza o cierra los pendientes guardados según lo detectado y devuelve los nuevos.
    /// </summary>
    public static IReadOnlyList<PendienteCliente> Reconciliar(
        int empresaId,
        IReadOnlyList<PendienteDetectado> detectados,
        IReadOnlyList<PendienteCliente> seguidos,
        DateTime ahoraUtc,
        int? responsableId = null)
    {
        // Solo los cerrados quedan fuera: un «postergado» no ha terminado, sigue en pie y tiene
        // que poder actualizarse o darse por reemplazado como cualquier abierto.
        var porClave = seguidos
            .Where(p => p.Estado != EstadoPendiente.Cerrado)
            .ToDictionary(p => (p.Tipo, p.Clave));

        var vistos = new HashSet<(TipoPendiente, string)>();
        var nuevos = new List<PendienteCliente>();

        // Una situación ya resuelta llega marcada como Cierre. Los cierres se aplican después
        // y sólo a lo que esta vuelta no volvió a detectar.
        var cierres = detectados.Where(d => d.Cierre).ToList();

        // Duplicates of one type and key collapse to the first entry with the highest severity.
        // Closures are left out here, so a live detection beats a closure for the same key.
        foreach (var d in detectados.Where(d => !d.Cierre)
            .GroupBy(d => (d.Tipo, d.Clave))
            .Select(g => g.First(d => d.Severidad == g.Max(x => x.Severidad))))
        {
            var clave = (d.Tipo, d.Clave);
            // Marking the key before branching keeps the closure loop and the final sweep away
            // from it, including when a replacement is opened.
            vistos.Add(clave);

            // Se empareja por tipo y clave.
            if (!porClave.TryGetValue(clave, out var guardado))
            {
                nuevos.Add(Nuevo(empresaId, d, ahoraUtc, responsableId));
                continue;
            }

            // Only open items get text, period and severity refreshed. A postponed item keeps what
            // its responsible already saw.
            if (guardado.Estado == EstadoPendiente.Abierto)
            {
                guardado.UltimaVezVistoUtc = ahoraUtc;
                guardado.Motivo = TextoPendiente.Recortar(d.Motivo, MaxMotivo);
                guardado.Enlace = TextoPendiente.Recortar(d.Enlace, MaxEnlace);
                guardado.Ejercicio = d.Ejercicio;
                guardado.Periodo = d.Periodo;
                // The due date is anchored to the first sighting, so the default date does not
                // slide forward on every run.
                guardado.Vencimiento = Vencimiento(d, guardado.PrimeraVezUtc);

                // Se queda la severidad más reciente, pero el historial registra el cambio.
                if (guardado.Severidad != d.Severidad)
                {
                    guardado.Actividades.Add(Sistema(
                        ahoraUtc,
                        TipoActividadPendiente.CambioSeveridad,
                        TextoPendiente.Recortar(
                            d.NotaCambio ?? $"Severidad: {guardado.Severidad} → {d.Severidad}",
                            MaxMotivo)));
                    // Assigned after the activity, so the default note shows the old severity →
                    // the new one.
                    guardado.Severidad = d.Severidad;
                }

                continue;
            }

            // No está abierto y la situación empeoró: se da por reemplazado y se abre uno nuevo
            // con la severidad actual.
            if (d.Severidad > guardado.Severidad)
            {
                guardado.Estado = EstadoPendiente.Cerrado;
                guardado.CerradoUtc = ahoraUtc;
                guardado.Actividades.Add(Sistema(
                    ahoraUtc,
                    TipoActividadPendiente.Reemplazado,
                    $"La situación empeoró ({guardado.Severidad} → {d.Severidad}): se abrió un pendiente nuevo."));

                // The replaced item's owner carries over. The default responsible applies only
                // when it had none.
                nuevos.Add(Nuevo(empresaId, d, ahoraUtc, guardado.ResponsableId ?? responsableId));
                continue;
            }

            // No está abierto y no empeoró: sólo se registra que sigue visto y se recoloca el vencimiento.
            guardado.UltimaVezVistoUtc = ahoraUtc;
            guardado.Vencimiento = Vencimiento(d, guardado.PrimeraVezUtc);
        }

        // Una situación ya resuelta (llega con Cierre) se cierra, salvo que esta vuelta la haya
        // detectado de nuevo.
        foreach (var d in cierres)
        {
            var clave = (d.Tipo, d.Clave);
            // Add fails if the key was detected live this run or was already closed by an earlier
            // closure. That way a repeated closure logs only once. Keys that were never stored are
            // ignored.
            if (vistos.Add(clave) && porClave.TryGetValue(clave, out var guardado))
            {
                guardado.Estado = EstadoPendiente.Cerrado;
                guardado.CerradoUtc = ahoraUtc;
                guardado.Actividades.Add(Sistema(
                    ahoraUtc,
                    TipoActividadPendiente.YaNoSeDetecta,
                    TextoPendiente.Recortar(d.Motivo, MaxMotivo)));
            }
        }

        // Lo que ya no aparece se cierra solo. Los postergados también: si la situación se
        // arregló sola, el recordatorio sobra.
        foreach (var guardado in porClave.Values.Where(p => !vistos.Contains((p.Tipo, p.Clave))))
        {
            // This closes every non-closed stored item whose key went undetected, so an empty
            // detection list closes them all.
            guardado.Estado = EstadoPendiente.Cerrado;
            guardado.CerradoUtc = ahoraUtc;
            guardado.Actividades.Add(Sistema(
                ahoraUtc,
                TipoActividadPendiente.YaNoSeDetecta,
                "Ya no se detecta."));
        }

        // Only brand-new items are returned. Changes to seguidos are made in place, and the caller
        // must save those too.
        return nuevos;
    }

    private static PendienteCliente Nuevo(
        int empresaId, PendienteDetectado d, DateTime ahoraUtc, int? responsable)
    {
        var motivo = TextoPendiente.Recortar(d.Motivo, MaxMotivo);

        return new PendienteCliente
        {
            EmpresaId = empresaId,
            Tipo = d.Tipo,
            Clave = d.Clave,
            Ejercicio = d.Ejercicio,
            Periodo = d.Periodo,
            Severidad = d.Severidad,
            Motivo = motivo,
            Enlace = TextoPendiente.Recortar(d.Enlace, MaxEnlace),
            Estado = EstadoPendiente.Abierto,
            PrimeraVezUtc = ahoraUtc,
            UltimaVezVistoUtc = ahoraUtc,
            Vencimiento = Vencimiento(d, ahoraUtc),
            ResponsableId = responsable,
            Actividades = { Sistema(ahoraUtc, TipoActividadPendiente.Detectado, motivo) },
        };
    }

    /// <summary>
    /// El vencimiento que trae el detector o, si no trae ninguno, el día 17 del mes siguiente
    /// a la primera vez que se vio el pendiente.
    /// </summary>
    private static DateOnly Vencimiento(PendienteDetectado d, DateTime primeraVezUtc)
    {
        // The date is taken in Mexico time. A first sighting at 03:00 UTC on 1 December counts as
        // 30 November and falls due 17 December.
        return d.Vencimiento ?? VentanaPendientes.Dia17DelMesSiguiente(
            VentanaPendientes.FechaMexico(primeraVezUtc));
    }

    private static ActividadPendiente Sistema(DateTime ahoraUtc, TipoActividadPendiente tipo, string texto) =>
        new()
        {
            FechaUtc = ahoraUtc,
            Tipo = tipo,
            Texto = texto,
        };
}
