using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>Resumen de lo que hizo la aplicación de una Metadata de Control Agent.</summary>
public sealed record ResumenMetadata(
    int Leidos,
    int CanceladosNuevos,
    int FechasGuardadas,
    int VigentesCanceladosEnApp,
    int SinXml,
    int Ajenos,
    int FilasInvalidas = 0)
{
    /// <summary>Texto de resumen para el registro de la corrida.</summary>
    public string Texto(string archivo)
        => $"{archivo}: Metadata con {Leidos} renglones — {CanceladosNuevos} cancelados nuevos, {FechasGuardadas} fechas de cancelación guardadas, {VigentesCanceladosEnApp} vigentes en la Metadata que ya estaban "
        + $"cancelados (no se tocaron), {SinXml} folios que no están en Control Agent, {Ajenos} de otra empresa omitidos, {FilasInvalidas} renglones con formato inválido.";
}

/// <summary>
/// Aplica los renglones de una Metadata de Control Agent a los CFDI ya guardados
/// de una empresa, y deja pendiente de reevaluación lo que se tocó (spec §10.9.2).
/// </summary>
public sealed class AplicadorMetadataCancelaciones
{
    /// <summary>
    /// Batching bounds how many UUIDs and RFCs go into a single query's IN list.
    /// </summary>
    private const int TamanoLote = 500;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    /// <summary>Crea el aplicador sobre <paramref name="db"/>, con <paramref name="reloj"/> para la marca de tiempo de la marca de pendientes.</summary>
    public AplicadorMetadataCancelaciones(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>
    /// Qué fuentes conviene reevaluar tras aplicar una Metadata (spec §10.9.2):
    /// <list type="bullet">
    /// <item>
    /// <description>Si entró algún CANCELADO nuevo, el CFDI deja de sostener deducciones o impuestos ya
    /// acreditados, y cambia también la antigüedad de su complemento de pago.</description>
    /// </item>
    /// <item>
    /// <description>Si se guardó alguna fecha de cancelación, cambia la antigüedad del complemento de pago.</description>
    /// </item>
    /// <item>
    /// <description>Si no pasó ninguna de las dos, no hay nada que reevaluar.</description>
    /// </item>
    /// </list>
    /// </summary>
    public static FuentePendientes FuentesAReevaluar(ResumenMetadata resumen)
        => (resumen.CanceladosNuevos > 0 ? FuentePendientes.Deducciones | FuentePendientes.AcreditamientoTrasladados | FuentePendientes.AntiguedadComplementoPago : FuentePendientes.Ninguna)
            | (resumen.FechasGuardadas > 0 ? FuentePendientes.AntiguedadComplementoPago : FuentePendientes.Ninguna);

    /// <summary>
    /// Aplica los renglones de la Metadata a la empresa, guarda los cambios de
    /// estatus y la fecha de cancelación, y marca como pendientes las evaluaciones
    /// de la empresa que dependen de ellos.
    /// <para>
    /// Trabaja por <see cref="OrigenMetadata"/> y no por RFC: qué renglón es de
    /// otra empresa se decide con el propio renglón.
    /// </para>
    /// </summary>
    public async Task<ResumenMetadata> AplicarAsync(
        Empresa empresa, IReadOnlyList<RegistroMetadata> registros, OrigenMetadata origen, CancellationToken ct)
    {
        // Only rows whose Empresa and Asesor both match the origin, ignoring case, are considered.
        // Empty RFCs are dropped.
        var rfcs = registros
            .Where(r => r.Empresa.Equals(origen.Empresa, StringComparison.OrdinalIgnoreCase)
                && r.Asesor.Equals(origen.Asesor, StringComparison.OrdinalIgnoreCase))
            .Select(r => NormalizarRfc(r.RFC))
            .Where(rfc => rfc.Length > 0)
            .Distinct()
            .ToList();
        // With no RFCs the database is not queried, and every row later counts as skipped.
        var existentes = rfcs.Count == 0
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(
                await _db.Cfdi
                    .Where(c => c.EmpresaId == empresa.Id && rfcs.Contains(c.Rfc))
                    .Select(c => c.Rfc)
                    .Distinct()
                    .ToListAsync(ct),
                StringComparer.OrdinalIgnoreCase);

        var sinXml = 0;
        // Rows from another origin are counted whether or not their RFC is valid.
        var ajenos = registros.Count(r => !(r.Empresa.Equals(origen.Empresa, StringComparison.OrdinalIgnoreCase)
            && r.Asesor.Equals(origen.Asesor, StringComparison.OrdinalIgnoreCase)));
        var vigentesPreviamenteCanceladosPorMetadataEnApp = 0;
        var filasInvalidas = registros.Count(r => !RfcEmisor.EsValido(NormalizarRfc(r.RFC)));

        // For each UUID with several cancellation rows, the latest request date is kept, and on a
        // tie the earlier row stays. Grouping ignores case, so the uppercased keys are unique and
        // ToDictionary cannot hit a duplicate.
        var ultimaCancelacion = registros
            .Where(r => r.Empresa.Equals(origen.Empresa, StringComparison.OrdinalIgnoreCase)
                && RfcEmisor.EsValido(NormalizarRfc(r.RFC))
                && r.ClaveCancelacion == true
                && r.FirmaCancelacion is not null)
            .GroupBy(r => r.UUID, StringComparer.OrdinalIgnoreCase)
            .Select(grupo => grupo.Aggregate((mejor, r) => r.FechaSolicitudCancelacion > mejor.FechaSolicitudCancelacion ? r : mejor))
            .Where(r => existentes.Contains(NormalizarRfc(r.RFC)))
            .ToDictionary(r => r.UUID.ToUpperInvariant(), r => r.FechaSolicitudCancelacion);
        var reloj = _reloj;

        var canceladosEnApp = 0;
        var fechasGuardadas = 0;
        // Batches step over all rows, including other origins, so a batch may shrink to nothing
        // after filtering. Cancellation is checked once per batch.
        for (var i = 0; i < registros.Count; i += TamanoLote)
        {
            ct.ThrowIfCancellationRequested();
            var lote = registros
                .Skip(i).Take(TamanoLote)
                .Where(r => r.Empresa.Equals(origen.Empresa, StringComparison.OrdinalIgnoreCase)
                    && r.Asesor.Equals(origen.Asesor, StringComparison.OrdinalIgnoreCase))
                .Select(r => new { Registro = r, Rfc = NormalizarRfc(r.RFC) })
                .Where(x => x.Rfc.Length > 0 && existentes.Contains(x.Rfc))
                .ToList();
            if (lote.Count == 0)
            {
                continue;
            }

            // UUIDs are uppercased here and Folio is uppercased in the query, so the match ignores
            // case on both sides.
            var uuids = lote.Select(x => x.Registro.UUID.ToUpperInvariant()).ToList();
            var rfcs2 = lote.Select(x => x.Rfc).Distinct().ToList();
            var candidatos = await _db.Cfdi
                .Where(c => c.EmpresaId == empresa.Id && rfcs2.Contains(c.Rfc) && uuids.Contains(c.Folio!.ToUpper()))
                .ToListAsync(ct);

            foreach (var entrada in lote)
            {
                var r = entrada.Registro;
                // The query can return a folio under another RFC from the same batch. This pairs
                // UUID and RFC from the same row.
                var cfdi = candidatos.FirstOrDefault(c =>
                    string.Equals(c.Folio, r.UUID, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Rfc, entrada.Rfc, StringComparison.OrdinalIgnoreCase));
                if (cfdi is null)
                {
                    // This counts rows, so repeated rows for one missing folio count each time.
                    sinXml++;
                    continue;
                }

                // Cancelado gana sobre vigente; no se regresa un cancelado a vigente.
                var nuevoEstatus = r.ClaveCancelacion switch
                {
                    true => EstatusSat.Cancelado,
                    false => EstatusSat.Vigente,
                    null => EstatusSat.Otro,
                };
                // A null clave maps to Otro and never changes the status or the date.
                if (nuevoEstatus != EstatusSat.Otro && cfdi.EstatusSat != nuevoEstatus)
                {
                    if (nuevoEstatus == EstatusSat.Cancelado)
                    {
                        canceladosEnApp++;
                    }
                    else if (cfdi.EstatusSat == EstatusSat.Cancelado)
                    {
                        vigentesPreviamenteCanceladosPorMetadataEnApp++;
                        // Skipping here also skips the date step, so a cancelled CFDI is never
                        // returned to Vigente.
                        continue;
                    }
                    cfdi.EstatusSat = nuevoEstatus;
                }

                // A date is written only when none is stored yet. This also applies to CFDIs
                // already cancelled before this run, and a later row never overwrites it.
                if (nuevoEstatus == EstatusSat.Cancelado
                    && cfdi.CanceladoEn is null)
                {
                    if (ultimaCancelacion.TryGetValue(r.UUID.ToUpperInvariant(), out var fechaCancelacion))
                    {
                        // Hora del acuse de cancelación, también en hora local.
                        cfdi.CanceladoEn = fechaCancelacion;
                        cfdi.CanceladoEnLocal = ConversorHora.AMxIso(fechaCancelacion);
                        fechasGuardadas++;
                    }
                }
            }
        }

        // When nothing changed, nothing is saved and no pending mark is set.
        if (canceladosEnApp + fechasGuardadas > 0)
        {
            await _db.SaveChangesAsync(ct);

            // FuentesAReevaluar reads only the cancelled and date counts, so the other fields are
            // left at zero.
            var fuentes = FuentesAReevaluar(new ResumenMetadata(registros.Count, canceladosEnApp, fechasGuardadas, 0, 0, 0, filasInvalidas));
            var marca = await _db.MarcaPendientesEmpresa
                .FirstOrDefaultAsync(m => m.EmpresaId == empresa.Id, ct);
            // A company without a mark row is not marked, and a mark is touched only when its
            // sources overlap the ones affected.
            if (marca is not null && (marca.Fuentes & fuentes) != FuentePendientes.Ninguna)
            {
                marca.EstadoBases = EvaluacionBases.Pendiente;
                // An earlier pending time is kept, so the mark records when work first became
                // pending.
                marca.PendientesDesde = marca.PendientesDesde ?? reloj.GetUtcNow().UtcDateTime;
                await _db.SaveChangesAsync(ct);
            }
        }

        // Leidos counts every row, including rows from other origins and invalid rows.
        return new ResumenMetadata(registros.Count, canceladosEnApp, fechasGuardadas, vigentesPreviamenteCanceladosPorMetadataEnApp, sinXml, ajenos, filasInvalidas);
    }

    /// <summary>
    /// Normaliza un RFC para compararlo entre archivos del SAT (mayúsculas y sin
    /// espacios).
    /// </summary>
    private static string NormalizarRfc(string rfc)
        => rfc.ToUpperInvariant().Replace(" ", string.Empty);
}
