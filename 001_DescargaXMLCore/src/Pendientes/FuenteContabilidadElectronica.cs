/*
 * Builds one company's pending electronic-accounting items of two kinds: rejected submissions that
 * were never superseded by a later accepted one of the same file type and period, and due periods
 * with no trial balance submitted. The company's submissions are read once, untracked and
 * projected to a few columns, and both checks run in memory over that list. The window runs from
 * the year VentanaPendientes gives through the year of the Mexico date, and each item carries a
 * detail link and its due date.
 */
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Pendientes de la contabilidad electrónica: los envíos que rechazó el SAT y que no se
/// corrigieron con un envío aceptado posterior, y las balanzas faltantes de los periodos vencidos.
/// </summary>
public sealed class FuenteContabilidadElectronica : IFuentePendientes
{
    private readonly AppDbContext _db;

    public FuenteContabilidadElectronica(AppDbContext db) => _db = db;

    public FuentePendientes Fuente => FuentePendientes.ContabilidadElectronica;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Lower bound for both checks, so rejections and missing balances from earlier years are
        // never reported.
        var primero = VentanaPendientes.PrimerEjercicio(hoyMexico);

        var envios = await _db.EnviosContabilidad.AsNoTracking()
            .Where(e => e.EmpresaId == empresa.Id)
            .Select(e => new { e.Folio, e.Ejercicio, e.Periodo, e.TipoArchivo, e.Estatus, e.FechaRecepcion })
            .ToListAsync(ct);

        var lista = new List<PendienteDetectado>();

        // Los envíos rechazados sin un envío aceptado posterior del mismo archivo y periodo.
        foreach (var r in envios.Where(e => e.Estatus == EstatusEnvioContabilidad.Rechazado
                                            && e.Ejercicio >= primero))
        {
            // A rejection counts as fixed only when an accepted submission for the same year,
            // period and file type was received strictly later; an accepted one received earlier
            // or at the same instant leaves it pending.
            var corregido = envios.Any(e =>
                e.Estatus == EstatusEnvioContabilidad.Aceptado &&
                e.Ejercicio == r.Ejercicio && e.Periodo == r.Periodo &&
                e.TipoArchivo == r.TipoArchivo && e.FechaRecepcion > r.FechaRecepcion);
            if (corregido) continue;

            lista.Add(new PendienteDetectado(
                TipoPendiente.ContabilidadRechazada, r.Folio, r.Ejercicio, r.Periodo,
                SeveridadPendiente.Alta,
                $"Contabilidad electrónica rechazada: {NombreTipo(r.TipoArchivo)} {NombrePeriodo(r.Ejercicio, r.Periodo)} (folio {r.Folio})",
                Enlace(empresa.Id, r.Ejercicio, r.Periodo),
                EvaluadorContabilidadElectronica.Vencimiento(r.Ejercicio, r.Periodo, empresa.Rfc)));
        }

        // Las balanzas faltantes: cada periodo vencido sin su balanza.
        var conConsulta = await EmpresasConsultadas.DeAsync(_db, new[] { empresa.Id }, ct);
        // Consulted companies get High severity and a "missing balance" message, others Medium and
        // a "not reviewed in the portal" message; membership is checked once here and again when
        // building each message.
        var severidad = conConsulta.Contains(empresa.Id) ? SeveridadPendiente.Alta : SeveridadPendiente.Media;

        // Las exclusiones de la empresa, en una sola lectura.
        var exclusiones = await ExclusionesContabilidad.DeAsync(
            _db, new[] { empresa.Id }, primero, hoyMexico.Year, ct);

        // Periods 1 to 12 are months and 13 is the year-end adjustment; every pair up to the
        // current year is tried, skipping those not yet due or covered by an exclusion.
        for (var ejercicio = primero; ejercicio <= hoyMexico.Year; ejercicio++)
            for (var periodo = 1; periodo <= 13; periodo++)
            {
                if (!EvaluadorContabilidadElectronica.PeriodoVencido(ejercicio, periodo, hoyMexico, empresa.Rfc))
                    continue;
                if (ExclusionesContabilidad.Aplicable(exclusiones, empresa.Id, ejercicio, periodo) is not null)
                    continue;
                // Any balance submission counts whatever its status, so a rejected balance
                // suppresses the missing item here and is left to the rejection check above.
                var balanza = envios.Any(e => e.TipoArchivo == TipoArchivoContabilidad.Balanza
                    && e.Ejercicio == ejercicio && e.Periodo == periodo);
                if (balanza) continue;

                var nombre = NombrePeriodo(ejercicio, periodo);
                // The key is year and two-digit period, e.g. year 2024 and period 3 give
                // "2024-03", and period 13 gives "2024-13".
                lista.Add(new PendienteDetectado(
                    TipoPendiente.BalanzaFaltante, $"{ejercicio}-{periodo:00}", ejercicio, periodo, severidad,
                    conConsulta.Contains(empresa.Id)
                        ? $"Falta la balanza de contabilidad electrónica de {nombre}."
                        : $"Contabilidad electrónica de {nombre} sin revisar en el portal del SAT.",
                    Enlace(empresa.Id, ejercicio, periodo),
                    EvaluadorContabilidadElectronica.Vencimiento(ejercicio, periodo, empresa.Rfc)));
            }

        return lista;
    }

    /// <summary>Liga al detalle del periodo.</summary>
    private static string Enlace(int empresaId, int ejercicio, int periodo)
        => $"/ContabilidadElectronica/Detalle?empresaId={empresaId}&ejercicio={ejercicio}&periodo={periodo}";

    /// <summary>
    /// Period 13 reads as "ajuste al cierre 2024"; other periods use the month name followed by the
    /// year.
    /// </summary>
    private static string NombrePeriodo(int ejercicio, int periodo)
        => periodo == 13 ? $"ajuste al cierre {ejercicio}" : $"{VentanaPendientes.NombreMes(periodo)} {ejercicio}";

    /// <summary>
    /// Any file type not listed falls back to the generic label "Archivo".
    /// </summary>
    public static string NombreTipo(TipoArchivoContabilidad tipo) => tipo switch
    {
        TipoArchivoContabilidad.Catalogo => "Catálogo",
        TipoArchivoContabilidad.Balanza => "Balanza",
        TipoArchivoContabilidad.Polizas => "Pólizas",
        TipoArchivoContabilidad.AuxiliarFolios => "Auxiliar de folios",
        TipoArchivoContabilidad.AuxiliarCuentas => "Auxiliar de cuentas",
        _ => "Archivo"
    };
}
