using DescargaXML.Core.Dominio;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Un pedido de revalidación lleva cuatro fechas y no deja que ellas se miren solas: estar en cola, estar corriendo
/// y estar abierto significaban cosas distintas en cuatro sitios y solo uno se las sabía todas, así que emparejar,
/// mostrar y justificar el revalidado le pelearon al mismo hecho.
/// </summary>
public static class CriterioRevalidacion
{
    public const string TextoInterrumpida = "Se interrumpió";
    public const string TextoNoLlego = "No llegó a correr";

    public static readonly TimeSpan MaximaEnCola = TimeSpan.FromHours(2);
    public static readonly TimeSpan MaximaEnCurso = TimeSpan.FromHours(6);

    /// <summary>
    /// Activa and Vencida split unfinished requests at the same limits, &gt; against &lt;=, so each
    /// request falls in exactly one. For example, a request queued at 10:00 and checked at 12:00
    /// has a limiteCola of 10:00, so it is vencida.
    /// </summary>
    public static Expression<Func<RevalidacionContable, bool>> Activa(DateTime ahoraUtc)
    {
        var limiteCola = ahoraUtc - MaximaEnCola;
        var limiteCurso = ahoraUtc - MaximaEnCurso;
        return r => r.TerminadaUtc == null
            && ((r.IniciadaUtc == null && r.SolicitadaUtc > limiteCola)
                || (r.IniciadaUtc != null && r.IniciadaUtc > limiteCurso));
    }

    /// <summary>
    /// This is a subset of Activa that holds only requests started within the last six hours.
    /// </summary>
    public static Expression<Func<RevalidacionContable, bool>> EnCurso(DateTime ahoraUtc)
    {
        var limiteCurso = ahoraUtc - MaximaEnCurso;
        return r => r.TerminadaUtc == null && r.IniciadaUtc != null && r.IniciadaUtc > limiteCurso;
    }

    public static Expression<Func<RevalidacionContable, bool>> Vencida(DateTime ahoraUtc)
    {
        var limiteCola = ahoraUtc - MaximaEnCola;
        var limiteCurso = ahoraUtc - MaximaEnCurso;
        return r => r.TerminadaUtc == null
            && ((r.IniciadaUtc == null && r.SolicitadaUtc <= limiteCola)
                || (r.IniciadaUtc != null && r.IniciadaUtc <= limiteCurso));
    }

    /// <summary>
    /// These use the same expressions as the queries, so in-memory checks and database filters
    /// cannot disagree.
    /// </summary>
    public static bool EsActiva(RevalidacionContable r, DateTime ahoraUtc) => Activa(ahoraUtc).Compile().Invoke(r);
    public static bool EsEnCurso(RevalidacionContable r, DateTime ahoraUtc) => EnCurso(ahoraUtc).Compile().Invoke(r);
    public static bool EsVencida(RevalidacionContable r, DateTime ahoraUtc) => Vencida(ahoraUtc).Compile().Invoke(r);

    /// <summary>
    /// Cierra los pedidos que agotaron su espera, para que quien los pidió lea qué pasó en vez de seguir contando un
    /// hueco que nada va a llenar. Marcarlos y no borrarlos conserva la diferencia: ver el cuadro lo resalta, el
    /// reporte lo lleva a falta y la justificación no lo da por hecho.
    /// </summary>
    public static async Task<int> CerrarVencidasAsync(AppDbContext db, int empresaId, DateTime ahoraUtc, CancellationToken ct)
    {
        var vencidas = await db.RevalidacionesContables
            .Where(r => r.EmpresaId == empresaId)
            .Where(Vencida(ahoraUtc))
            .ToListAsync(ct);
        if (vencidas.Count == 0) return 0;

        foreach (var r in vencidas)
        {
            // Setting TerminadaUtc removes the request from Activa, EnCurso and Vencida, so a
            // second run never closes it twice.
            r.TerminadaUtc = ahoraUtc;
            r.RepetirAlTerminar = false;
            // The text records whether the request ran out of time in the queue or while running.
            r.Error = r.IniciadaUtc == null ? TextoNoLlego : TextoInterrumpida;
        }
        await db.SaveChangesAsync(ct);
        return vencidas.Count;
    }
}
