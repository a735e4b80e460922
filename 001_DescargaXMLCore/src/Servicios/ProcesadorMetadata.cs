using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Resultado de cruzar un lote de metadata contra lo ya descargado.
/// </summary>
public sealed record ResultadoDiffMetadata(
    EstrategiaDescarga Estrategia,
    IReadOnlyList<string> UuidsFaltantes,
    ResumenMetadata? Cancelaciones = null);

/// <summary>
/// Decide la estrategia de descarga a partir de los UUIDs faltantes de un lote
/// de metadata.
///
/// Faltantes = los UUIDs del lote menos los que ya se tienen con un estado
/// distinto de <c>Conocido</c>. Un UUID que solo se conoce por metadata sigue
/// contando como faltante; uno nuevo se registra como <c>Conocido</c> y también
/// cuenta como faltante.
/// </summary>
public sealed class ProcesadorMetadata
{
    /// <summary>
    /// Hasta este número de faltantes se descarga por folio; por encima, por paquete.
    /// </summary>
    public const int UmbralFolio = 200;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public ProcesadorMetadata(AppDbContext db, TimeProvider? reloj = null)
    {
        _db = db;
        // Uses the system clock when none is given.
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>
    /// Sin faltantes no hay nada que bajar; hasta <see cref="UmbralFolio"/> se va
    /// por folio y por encima por paquete.
    /// </summary>
    public static EstrategiaDescarga Clasificar(int faltantes) => faltantes switch
    {
        0 => EstrategiaDescarga.SinFaltantes,
        <= UmbralFolio => EstrategiaDescarga.PorFolio,
        _ => EstrategiaDescarga.PorPaquete
    };

    public async Task<ResultadoDiffMetadata> ProcesarAsync(
        int empresaId,
        int loteMetadataId,
        IReadOnlyList<RegistroMetadata> registros,
        CancellationToken ct)
    {
        // `FirstAsync` throws if the company does not exist, before anything is written.
        var empresa = await _db.Empresas.AsNoTracking()
            .FirstAsync(e => e.Id == empresaId, ct);

        // Antes que el cruce se aplican las cancelaciones que trae la metadata.
        var cancelaciones = await new AplicadorMetadataCancelaciones(_db, _reloj)
            .AplicarAsync(empresa, registros, OrigenMetadata.WebService, ct);

        // Lo que ya se tiene descargado. El conocido NO cuenta como descargado: si
        // uno de esos aparece de nuevo en metadata hay que reportarlo como faltante,
        // porque nunca se descargo.
        var uuidsYaDescargados = (await _db.Cfdis
            .Where(c => c.EmpresaId == empresaId && c.Estado != EstadoCfdi.Conocido)
            .Select(c => c.Uuid)
            .ToListAsync(ct))
            .ToHashSet();

        // Known UUIDs are kept apart so they are reported as missing without adding a second row.
        var uuidsConocidos = (await _db.Cfdis
            .Where(c => c.EmpresaId == empresaId && c.Estado == EstadoCfdi.Conocido)
            .Select(c => c.Uuid)
            .ToListAsync(ct))
            .ToHashSet();

        var faltantes = new List<string>();

        foreach (var registro in registros)
        {
            if (!uuidsYaDescargados.Add(registro.Uuid))
                continue;

            // This UUID was already registered from earlier metadata. It still has no XML, so it
            // is missing, but it is not inserted again.
            if (uuidsConocidos.Contains(registro.Uuid))
            {
                faltantes.Add(registro.Uuid);
                continue;
            }

            // El cancelado llega con la marca puesta y la fecha que dio el SAT.
            // Por metadata no llega XML, asi que no hay ruta de archivo.
            _db.Cfdis.Add(new CfdiDescargado
            {
                EmpresaId = empresaId,
                LoteDescargaId = loteMetadataId,
                Uuid = registro.Uuid,
                RfcEmisor = registro.RfcEmisor,
                RfcReceptor = registro.RfcReceptor,
                Fecha = registro.FechaEmision,
                Total = registro.Monto,
                TipoComprobante = string.Empty,
                RutaArchivo = null,
                Estado = EstadoCfdi.Conocido,
                EsCancelado = registro.Estatus == EstadoComprobante.Cancelado,
                FechaDeteccionCancelacionUtc = registro.Estatus == EstadoComprobante.Cancelado
                    ? DateTime.UtcNow
                    : null,
                FechaCancelacionSat = registro.Estatus == EstadoComprobante.Cancelado
                    ? registro.FechaCancelacion
                    : null,
                CreadoUtc = DateTime.UtcNow
            });

            // A new UUID is missing too, because metadata brings no XML.
            faltantes.Add(registro.Uuid);
        }

        // All new `Conocido` rows are saved in one call, after the loop.
        await _db.SaveChangesAsync(ct);

        // The count covers both known and newly registered UUIDs. Example: 150 known plus 60 new
        // gives 210, so `PorPaquete`; 200 would still be `PorFolio`.
        return new ResultadoDiffMetadata(Clasificar(faltantes.Count), faltantes, cancelaciones);
    }
}
