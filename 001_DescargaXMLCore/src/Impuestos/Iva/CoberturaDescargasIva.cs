/*
 * Reports which months of one year are not fully covered, day by day, by a company's completed
 * CFDI-mode download batches, checked separately for emitted and received. One query loads every
 * batch overlapping the window; each type and month is then tested in memory, and an empty month
 * list returns an empty result without querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Descargas existentes que cubren la ventana (solo Completado, modalidad
/// CFDI); devuelve los meses y tipos que no quedan cubiertos día por día.
/// </summary>
internal static class CoberturaDescargasIva
{
    private static readonly TipoSolicitud[] Tipos =
        [TipoSolicitud.Emitidas, TipoSolicitud.Recibidas];

    public static async Task<List<MesFaltante>> MesesFaltantesAsync(
        AppDbContext db, int empresaId, int anio, IReadOnlyCollection<int> meses,
        CancellationToken ct)
    {
        var faltantes = new List<MesFaltante>();
        if (meses.Count == 0)
            return faltantes;

        // For months {3, 5} of 2024 the window runs from 2024-03-01 to 2024-05-31, so unlisted
        // months in between are queried but never checked.
        var inicioVentana = new DateTime(anio, meses.Min(), 1);
        var finVentana = new DateTime(anio, meses.Max(), DateTime.DaysInMonth(anio, meses.Max()));

        // The end bound uses the following day because finVentana is midnight of the last day, so
        // a batch starting later that day still counts.
        var descargas = await db.Lotes.AsNoTracking()
            .Where(l => l.EmpresaId == empresaId
                        && l.Estado == EstadoLote.Completado
                        && l.Modalidad == ModalidadSolicitud.Cfdi
                        && l.FechaInicio <= finVentana.AddDays(1)
                        && l.FechaFin >= inicioVentana)
            .Select(l => new { l.Tipo, l.FechaInicio, l.FechaFin })
            .ToListAsync(ct);

        foreach (var tipo in Tipos)
        {
            var propias = descargas.Where(l => l.Tipo == tipo).ToList();
            // Results come out grouped by type, then in ascending month order.
            foreach (var mes in meses.OrderBy(m => m))
            {
                var diasCubiertos = true;
                // The loop stops at the first uncovered day.
                for (var d = 1; d <= DateTime.DaysInMonth(anio, mes) && diasCubiertos; d++)
                {
                    var fecha = new DateTime(anio, mes, d);
                    // Dates are compared by day, so times on a batch's start or end do not break
                    // coverage.
                    diasCubiertos = propias.Any(l =>
                        l.FechaInicio.Date <= fecha && fecha <= l.FechaFin.Date);
                }
                if (!diasCubiertos)
                    faltantes.Add(new MesFaltante(anio, mes, tipo));
            }
        }
        return faltantes;
    }
}
