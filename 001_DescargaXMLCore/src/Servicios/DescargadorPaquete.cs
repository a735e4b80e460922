/*
 * Downloads the ZIP packages of a lot in the ready state and turns their contents into CFDI
 * records. In XML mode, each .xml entry is parsed, then stored and inserted, repaired, or counted
 * as a duplicate. In metadata mode, .txt entries are instead passed to a metadata processor. Log
 * events are added to the same context as the lot, and each path ends in one SaveChangesAsync that
 * also marks the lot completed. On failure, the lot is saved in the error state and the exception
 * is rethrown.
 */
using System.IO.Compression;
using System.Xml;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Servicios;

/// <summary>Resultado de descargar y procesar los paquetes ZIP de un lote.</summary>
public sealed record ResultadoDescargaPaquetes(int Nuevos, int Duplicados, int Rechazados);

/// <summary>
/// Descarga los paquetes (ZIP) de un lote ya verificado, cada uno contiene XML(s) de CFDI.
/// </summary>
public sealed class DescargadorPaquete
{
  private readonly AppDbContext _db;
  private readonly ISatDescargaMasivaClient _cliente;
  private readonly IAlmacenArchivos _almacen;
  private readonly ISecretProtector _protector;
  /// <summary>
  /// Optional; when null, the ?. calls skip every re-evaluation of pending reviews.
  /// </summary>
  private readonly IAvisoPendientes? _avisoPendientes;

  public DescargadorPaquete(
    AppDbContext db,
    ISatDescargaMasivaClient cliente,
    IAlmacenArchivos almacen,
    ISecretProtector protector,
    IAvisoPendientes? avisoPendientes = null)
  {
    _avisoPendientes = avisoPendientes;
    _db = db;
    _cliente = cliente;
    _almacen = almacen;
    _protector = protector;
  }

  /// <summary>
  /// Throws when the lot does not exist. Returns zero counts without downloading when the lot is
  /// not Listo, so a repeated call on a completed lot does nothing. Other non-cancellation errors
  /// are recorded on the lot and rethrown.
  /// </summary>
  public async Task<ResultadoDescargaPaquetes> DescargarAsync(int loteId, CancellationToken ct)
  {
    var lote = await _db.Lotes
        .Include(l => l.Empresa)
        .FirstOrDefaultAsync(l => l.Id == loteId, ct)
        ?? throw new InvalidOperationException($"No existe el lote {loteId}.");

    if (lote.Estado != EstadoLote.Listo)
    {
      return new ResultadoDescargaPaquetes(0, 0, 0);
    }

    var empresa = lote.Empresa ?? throw new InvalidOperationException($"El lote {loteId} no tiene empresa asociada.");
    // The password is decrypted once here and reused for every package in the XML path.
    var credenciales = new CredencialesEfirma(
        empresa.CertificadoCer, empresa.LlavePrivadaKey, _protector.Unprotect(empresa.PasswordLlaveCifrada));
    // The ids are a comma-separated list: "A, B,,C" yields A, B and C, and null yields none, so
    // the lot completes with zero counts.
    var idsPaquetes = (lote.IdsPaquetesSat ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // When the lot was requested for cancelled vouchers, every CFDI it contains is treated as
    // cancelled.
    bool marcarCancelado = lote.FiltroEstadoComprobante == EstadoComprobante.Cancelado;

    int nuevos = 0, duplicados = 0, cancelados = 0, rechazados = 0;
    bool hayNomina = false;
    try
    {
      // Los paquetes de metadata se procesan por un camino distinto al de XML.
      if (lote.Modalidad == ModalidadSolicitud.Metadata)
      {
        await ProcesarPaquetesMetadataAsync(lote, empresa, idsPaquetes, ct);
        lote.Estado = EstadoLote.Completado;
        Registrar(lote, true, "Metadata procesada.");
        await _db.SaveChangesAsync(ct);
        return new ResultadoDescargaPaquetes(0, 0, 0);
      }

      foreach (var idPaquete in idsPaquetes)
      {
        var zipBytes = await _cliente.DescargarPaqueteAsync(credenciales, empresa.Rfc, idPaquete, ct);
        using var memoria = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(memoria, ZipArchiveMode.Read);

        foreach (var entrada in zip.Entries)
        {
          // Non-XML entries are skipped silently and are not counted as rejected.
          if (!entrada.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }
          using var flujoEntrada = entrada.Open();
          using var memoriaXml = new MemoryStream();
          await flujoEntrada.CopyToAsync(memoriaXml, ct);
          // The raw bytes are kept for storage. The position is reset because CopyToAsync left the
          // stream at its end, and the parser must read from the start.
          byte[] contenido = memoriaXml.ToArray();
          memoriaXml.Position = 0;

          CfdiDatos datos;
          try
          {
            datos = CfdiParser.Parse(memoriaXml);
          }
          catch (Exception ex) when (ex is FormatException or XmlException)
          {
            rechazados++;
            Registrar(lote, false, $"Se rechazó '{entrada.FullName}' del paquete {idPaquete}: {ex.Message}");
            continue;
          }

          var existente = await _db.Cfdis
              .Include(c => c.Conceptos)
              .FirstOrDefaultAsync(c => c.EmpresaId == empresa.Id && c.Uuid == datos.Uuid, ct);
          // A row whose Estado still has the default value is treated as incomplete and refilled
          // below, not counted as a duplicate.
          if (existente is not null && existente.Estado != default(EstadoCfdi))
          {
            duplicados++;
            // Duplicates still pass the downloaded bytes so a missing stored file can be restored;
            // the callback records the resulting id in RutaArchivo.
            await ReparacionXmlAlmacen.ReponerAsync(_db, _almacen, "Cfdis", existente.Id, existente.RutaArchivo,
                RutasAlmacen.Xml(empresa.Rfc, datos.RfcEmisor, datos.Fecha, datos.Uuid),
                contenido, id => existente.RutaArchivo = id, ct);
            // An already-cancelled duplicate is not counted again, so cancelados only counts newly
            // detected cancellations.
            if (marcarCancelado && !existente.EsCancelado)
            {
              existente.EsCancelado = true;
              existente.FechaDeteccionCancelacionUtc = DateTime.UtcNow;
              cancelados++;
              if (datos.TipoComprobante == "N") hayNomina = true;
            }
            continue;
          }

          // The file is written to storage before its database row is saved.
          string ruta = RutasAlmacen.Xml(empresa.Rfc, datos.RfcEmisor, datos.Fecha, datos.Uuid);
          await _almacen.GuardarAsync(ruta, contenido, ct);

          if (existente is not null)
          {
            // Recuperable (p. ej. quedó inconsistente por una descarga anterior interrumpida).
            existente.LoteDescargaId = lote.Id;
            existente.RutaArchivo = ruta;
            existente.Estado = EstadoCfdi.Descargado;
            existente.RfcEmisor = datos.RfcEmisor;
            existente.RfcReceptor = datos.RfcReceptor;
            existente.Total = datos.Total;
            existente.TipoComprobante = datos.TipoComprobante;
            existente.AplicarDatosFiscales(datos);
          }
          else
          {
            var nuevo = new CfdiDescargado
            {
              EmpresaId = empresa.Id,
              LoteDescargaId = lote.Id,
              Uuid = datos.Uuid,
              RfcEmisor = datos.RfcEmisor,
              RfcReceptor = datos.RfcReceptor,
              Fecha = datos.Fecha,
              Total = datos.Total,
              TipoComprobante = datos.TipoComprobante,
              RutaArchivo = ruta,
              Estado = EstadoCfdi.Descargado,
              EsCancelado = marcarCancelado,
              FechaDeteccionCancelacionUtc = marcarCancelado ? DateTime.UtcNow : null,
            };
            nuevo.CreadoUtc = DateTime.UtcNow;
            nuevo.AplicarDatosFiscales(datos);
            _db.Cfdis.Add(nuevo);
          }
          // Repaired rows and inserted rows both count as new.
          nuevos++;
          if (datos.TipoComprobante == "N") hayNomina = true;
        }
      }

      // The completed state, the summary log and all pending CFDI changes are persisted by the
      // same save.
      lote.Estado = EstadoLote.Completado;
      Registrar(lote, true, $"Descarga completada: {nuevos} CFDI nuevos, {duplicados} ya existían, {rechazados} rechazados.");
      await _db.SaveChangesAsync(ct);
      // Re-evaluation runs only after the save succeeded, and only if something changed; a lot
      // with nothing but duplicates triggers none.
      if (nuevos > 0 || cancelados > 0)
      {
        FuentePendientes fuentes = FuentePendientes.Contabilizacion | FuentePendientes.CancelacionesTardias
            | FuentePendientes.Anticipos | FuentePendientes.Validaciones;
        // Payroll vouchers ("N"), whether new or newly cancelled, add the payroll review.
        if (hayNomina) fuentes |= FuentePendientes.Nomina;
        _avisoPendientes?.Reevaluar(new[] { empresa.Id }, fuentes);
      }
      return new ResultadoDescargaPaquetes(nuevos, duplicados, rechazados);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // A failed save leaves its changes pending, and saving them again would fail the same way:
      // they are discarded, keeping only the lot, so the error can be recorded.
      if (ex is DbUpdateException)
      {
        // Added entries, including log events from this run, are detached, and all other non-lot
        // entries are reverted to Unchanged. The lot keeps its modifications so its error state
        // can be saved below.
        foreach (var registro in _db.ChangeTracker.Entries().Where(r => !ReferenceEquals(r.Entity, lote)).ToList())
        {
          registro.State = registro.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
        }
      }
      // If this save also throws, that exception propagates instead of the original one.
      lote.Estado = EstadoLote.Error;
      lote.UltimoError = Recortar(ex.Message);
      Registrar(lote, false, "Falló la descarga de paquetes: " + ex.Message);
      await _db.SaveChangesAsync(ct);
      throw;
    }
  }

  /// <summary>
  /// The metadata path produces no counts. It decrypts the credentials again for each package.
  /// </summary>
  private async Task ProcesarPaquetesMetadataAsync(LoteDescarga lote, Empresa empresa, string[] idsPaquetes, CancellationToken ct)
  {
    var procesador = new ProcesadorMetadata(_db, null);
    int entradasProcesadas = 0;
    var fuentesCancelacion = FuentePendientes.Ninguna;
    foreach (var idPaquete in idsPaquetes)
    {
      var zipBytes = await _cliente.DescargarPaqueteAsync(
          new CredencialesEfirma(empresa.CertificadoCer, empresa.LlavePrivadaKey, _protector.Unprotect(empresa.PasswordLlaveCifrada)),
          empresa.Rfc, idPaquete, ct);
      using var memoria = new MemoryStream(zipBytes);
      using var zip = new ZipArchive(memoria, ZipArchiveMode.Read);
      foreach (var entrada in zip.Entries)
      {
        if (!entrada.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
        using var flujoEntrada = entrada.Open();
        using var lector = new StreamReader(flujoEntrada);
        string texto = await lector.ReadToEndAsync(ct);
        // Every .txt entry is counted, even one with no valid rows, so the final check only
        // detects packages with no .txt entries at all.
        entradasProcesadas++;
        var lectura = LectorPaqueteMetadata.Leer(texto);
        var resultado = await procesador.ProcesarAsync(empresa.Id, lote.Id, lectura.Registros, ct);
        if (resultado.Cancelaciones is not null)
        {
          // Flags are ORed across all entries so that a single re-evaluation covers every
          // cancellation.
          fuentesCancelacion |= AplicadorMetadataCancelaciones.FuentesAReevaluar(resultado.Cancelaciones);
        }
        if (lectura.FilasOmitidas > 0)
        {
          Registrar(
            lote,
            false,
       $"Se omitieron {lectura.FilasOmitidas} fila(s) de metadata con formato inválido en el paquete {idPaquete} ('{entrada.FullName}').");
        }
      }
    }
    // This runs before DescargarAsync saves the lot as completed.
    if (fuentesCancelacion != FuentePendientes.Ninguna)
    {
      _avisoPendientes?.Reevaluar(new[] { empresa.Id }, fuentesCancelacion);
    }
    if (entradasProcesadas == 0)
    {
      // An empty package is logged as a failure, yet the caller still marks the lot completed.
      Registrar(lote, false, "El paquete de metadata no contenía ninguna entrada .txt; verificar el formato real del paquete del SAT.");
    }
  }

  /// <summary>
  /// Only adds the event to the context; it is persisted by the next SaveChangesAsync.
  /// </summary>
  private void Registrar(LoteDescarga lote, bool exito, string mensaje)
  {
    _db.Logs.Add(new LogEvento
    {
      TimestampUtc = DateTime.UtcNow,
      EmpresaId = lote.EmpresaId,
      LoteDescargaId = lote.Id,
      Tipo = TipoEvento.DescargaSat,
      Exito = exito,
      Mensaje = Recortar(mensaje),
    });
  }

  /// <summary>
  /// Caps text at 4000 characters; a 5000-character message keeps its first 4000.
  /// </summary>
  private static string Recortar(string texto) => texto.Length <= 4000 ? texto : texto[..4000];
}
