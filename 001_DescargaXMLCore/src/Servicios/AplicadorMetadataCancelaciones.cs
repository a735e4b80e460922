using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Diot;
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
/// de una empresa, y deja pendiente de reevaluación lo que se tocó.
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
    /// Qué fuentes conviene reevaluar tras aplicar una Metadata:
    /// <list type="bullet">
    /// <item>
    /// <description>Si entró algún CANCELADO nuevo, las fuentes que dependen de la cancelación: las
    /// mismas que tras la verificación de estatus en el SAT (cancelaciones, anticipos, ingresos
    /// declarados e IEPS).</description>
    /// </item>
    /// <item>
    /// <description>Si se guardó alguna fecha de cancelación, las cancelaciones tardías.</description>
    /// </item>
    /// <item>
    /// <description>Si no pasó ninguna de las dos, no hay nada que reevaluar.</description>
    /// </item>
    /// </list>
    /// </summary>
    public static FuentePendientes FuentesAReevaluar(ResumenMetadata resumen)
        => (resumen.CanceladosNuevos > 0 ? FuentePendientes.CancelacionesTardias | FuentePendientes.Anticipos | FuentePendientes.IngresosDeclarados | FuentePendientes.Ieps : FuentePendientes.Ninguna)
            | (resumen.FechasGuardadas > 0 ? FuentePendientes.CancelacionesTardias : FuentePendientes.Ninguna);

    /// <summary>
    /// Aplica los renglones de la Metadata a la empresa y guarda los cambios de
    /// estatus y la fecha de cancelación. Qué fuentes hay que reevaluar lo dice
    /// <see cref="FuentesAReevaluar"/>.
    /// <para>
    /// Qué renglón es de otra empresa se decide con el propio renglón: es de la
    /// empresa si ella es su emisor o su receptor, venga de donde venga
    /// (<see cref="OrigenMetadata"/>).
    /// </para>
    /// </summary>
    public async Task<ResumenMetadata> AplicarAsync(
        Empresa empresa, IReadOnlyList<RegistroMetadata> registros, OrigenMetadata origen, CancellationToken ct)
    {
        var rfcEmpresa = NormalizarRfc(empresa.Rfc);
        bool EsPropio(RegistroMetadata r) => NormalizarRfc(r.RfcEmisor) == rfcEmpresa || NormalizarRfc(r.RfcReceptor) == rfcEmpresa;

        var sinXml = 0;
        // Rows from another company are counted whether or not their RFC is valid.
        var ajenos = registros.Count(r => !EsPropio(r));
        var vigentesPreviamenteCanceladosPorMetadataEnApp = 0;
        var filasInvalidas = registros.Count(r => !CatalogoDiot.RfcConFormatoValido(NormalizarRfc(r.RfcEmisor)));

        // For each UUID with several cancelled rows, the latest cancellation date is kept. Grouping
        // ignores case, so the uppercased keys are unique and ToDictionary cannot hit a duplicate.
        var ultimaCancelacion = registros
            .Where(r => EsPropio(r)
                && CatalogoDiot.RfcConFormatoValido(NormalizarRfc(r.RfcEmisor))
                && r.Estatus == EstadoComprobante.Cancelado
                && r.FechaCancelacion is not null)
            .GroupBy(r => r.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key.ToUpperInvariant(), g => g.Max(r => r.FechaCancelacion!.Value));

        var canceladosEnApp = 0;
        var fechasGuardadas = 0;
        // Batches step over all rows, including other companies', so a batch may shrink to nothing
        // after filtering. Cancellation is checked once per batch.
        for (var i = 0; i < registros.Count; i += TamanoLote)
        {
            ct.ThrowIfCancellationRequested();
            var lote = registros
                .Skip(i).Take(TamanoLote)
                .Where(r => EsPropio(r) && CatalogoDiot.RfcConFormatoValido(NormalizarRfc(r.RfcEmisor)))
                .ToList();
            if (lote.Count == 0)
            {
                continue;
            }

            // UUIDs are uppercased here and in the query, so the match ignores case on both sides.
            var uuids = lote.Select(r => r.Uuid.ToUpperInvariant()).Distinct().ToList();
            var candidatos = await _db.Cfdis
                .Where(c => c.EmpresaId == empresa.Id && uuids.Contains(c.Uuid.ToUpper()))
                .ToListAsync(ct);

            foreach (var r in lote)
            {
                var cfdi = candidatos.FirstOrDefault(c => string.Equals(c.Uuid, r.Uuid, StringComparison.OrdinalIgnoreCase));
                if (cfdi is null)
                {
                    // This counts rows, so repeated rows for one missing folio count each time.
                    sinXml++;
                    continue;
                }

                // Cancelado gana sobre vigente; no se regresa un cancelado a vigente.
                if (r.Estatus != EstadoComprobante.Cancelado)
                {
                    if (cfdi.EsCancelado)
                        vigentesPreviamenteCanceladosPorMetadataEnApp++;
                    continue;
                }
                if (!cfdi.EsCancelado)
                {
                    cfdi.EsCancelado = true;
                    cfdi.FechaDeteccionCancelacionUtc = _reloj.GetUtcNow().UtcDateTime;
                    canceladosEnApp++;
                }

                // A date is written only when none is stored yet. This also applies to CFDIs
                // already cancelled before this run, and a later row never overwrites it.
                if (cfdi.FechaCancelacionSat is null
                    && ultimaCancelacion.TryGetValue(r.Uuid.ToUpperInvariant(), out var fechaCancelacion))
                {
                    cfdi.FechaCancelacionSat = fechaCancelacion;
                    fechasGuardadas++;
                }
            }
        }

        // When nothing changed, nothing is saved.
        if (canceladosEnApp + fechasGuardadas > 0)
        {
            await _db.SaveChangesAsync(ct);
        }

        // Leidos counts every row, including rows from other companies and invalid rows.
        return new ResumenMetadata(registros.Count, canceladosEnApp, fechasGuardadas, vigentesPreviamenteCanceladosPorMetadataEnApp, sinXml, ajenos, filasInvalidas);
    }

    /// <summary>
    /// Normaliza un RFC para compararlo entre archivos del SAT (mayúsculas y sin
    /// espacios).
    /// </summary>
    private static string NormalizarRfc(string rfc)
        => rfc.ToUpperInvariant().Replace(" ", string.Empty);
}
