using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>Resultado de intentar importar un CFDI a mano.</summary>
public sealed record ResultadoImportacion(bool Importado, string Uuid, string? Motivo);

/// <summary>
/// Alta de CFDIs por carga manual, al margen del SAT. Mismo trato que el espejo: se lee el XML,
/// se identifica por su <c>TimbreFiscalDigital</c> y se archiva con <see cref="RutasAlmacen"/>.
/// No discrimina entre emitidos y recibidos: para la empresa los dos cuentan por igual.
/// </summary>
public sealed class ImportadorXml
{
    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;

    public ImportadorXml(AppDbContext db, IAlmacenArchivos almacen)
    {
        _db = db;
        _almacen = almacen;
    }

    public async Task<ResultadoImportacion> ImportarAsync(
        int empresaId, string nombreArchivo, byte[] contenido, CancellationToken ct)
    {
        // An unknown company throws, while a bad file returns a result.
        var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == empresaId, ct)
            ?? throw new InvalidOperationException($"No existe la empresa {empresaId}.");

        // Only FormatException and XmlException become a logged rejection. Any other exception
        // propagates and nothing is logged.
        CfdiDatos datos;
        try
        {
            using var ms = new MemoryStream(contenido);
            datos = CfdiParser.Parse(ms);
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            // Queda registrado, pero no bajo la cuota de otra fuente, para que un archivo sin
            // TimbreFiscalDigital aparezca en los contadores de la pantalla inicial.
            await RegistrarRechazoAsync(empresaId, nombreArchivo, ex.Message, ct);
            // Uuid is empty because no stamp could be read.
            return new ResultadoImportacion(false, string.Empty, ex.Message);
        }

        // Valida contra la empresa real, no contra cualquiera: con un XML ajeno se crearían
        // fiscales de un RFC que no es el de esta empresa.
        var rfc = NormalizarRfc(empresa.Rfc);
        // Compared after upper-casing and dropping spaces, so "abc 010101 xy1" matches
        // "ABC010101XY1".
        var emisor = NormalizarRfc(datos.RfcEmisor);
        var receptor = NormalizarRfc(datos.RfcReceptor);
        // Accepted when the company is either the issuer or the recipient.
        if (emisor != rfc && receptor != rfc)
        {
            var motivo = $"No es de esta empresa: emisor {datos.RfcEmisor}, receptor {datos.RfcReceptor}.";
            // This rejection returns without writing a log entry.
            return new ResultadoImportacion(false, string.Empty, motivo);
        }

        // Duplicates are checked only within this company, so the same UUID may exist under
        // another one.
        var existente = await _db.Cfdis.FirstOrDefaultAsync(
            c => c.EmpresaId == empresaId && c.Uuid == datos.Uuid, ct);
        if (existente is not null)
        {
            // "Ya existe" no siempre es "ya está en orden": este mismo flujo es el de REPARACIÓN
            // (la pantalla de Carga ofrece subir el XML cuando la verificación de disco marca el
            // archivo como caído). Si el archivo del registro ya no está en disco ni con dueño, la
            // carga lo repone y devuelve el registro a Descargado; si está, no se toca.
            var ruta = RutasAlmacen.Xml(empresa.Rfc, datos.RfcEmisor, datos.Fecha, datos.Uuid);
            var reparo = await ReparacionXmlAlmacen.ReponerAsync(
                _db, _almacen, "Cfdis", existente.Id, existente.RutaArchivo, ruta, contenido,
                a => existente.RutaArchivo = a, ct);
            // Saves only when a file was actually restored. Either way the caller gets Importado
            // false with the UUID.
            if (reparo) await _db.SaveChangesAsync(ct);
            return new ResultadoImportacion(false, datos.Uuid, $"El UUID {datos.Uuid} ya estaba registrado para esta empresa.");
        }

        var rutaXml = RutasAlmacen.Xml(empresa.Rfc, datos.RfcEmisor, datos.Fecha, datos.Uuid);
        // The file is written before the row is added, so RutaArchivo always names a path that was
        // already written.
        await _almacen.GuardarAsync(rutaXml, contenido, ct);

        var cfdi = new CfdiDescargado
        {
            EmpresaId = empresaId,
            Uuid = datos.Uuid,
            RfcEmisor = datos.RfcEmisor,
            RfcReceptor = datos.RfcReceptor,
            Fecha = datos.Fecha,
            Total = datos.Total,
            TipoComprobante = datos.TipoComprobante,
            RutaArchivo = rutaXml,
            Estado = EstadoCfdi.Descargado,
            CreadoUtc = DateTime.UtcNow
        };
        cfdi.AplicarDatosFiscales(datos);
        _db.Cfdis.Add(cfdi);
        await _db.SaveChangesAsync(ct);

        return new ResultadoImportacion(true, datos.Uuid, null);
    }

    private async Task RegistrarRechazoAsync(int empresaId, string nombreArchivo, string motivo, CancellationToken ct)
    {
        // Distinto de SAT_SINCRO a propósito: el tablero se reseteó y se volvió a cargar (cerca de
        // 4000 rechazos viejos no tenían con qué identificar su fuente ni "Cuota hoy" deja fijarlo).
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = empresaId,
            Tipo = TipoEvento.CargaDalriren,
            Exito = false,
            Mensaje = Recortar($"Se rechazó el archivo '{nombreArchivo}': {motivo}")
        });
        // Saved on its own, since the import stops here and nothing else gets saved.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Caps the message at 4000 characters, so a 4500-character message keeps its first 4000.
    /// </summary>
    private static string Recortar(string texto) => texto.Length <= 4000 ? texto : texto[..4000];

    /// <summary>
    /// Removes only spaces, not tabs or other whitespace.
    /// </summary>
    private static string NormalizarRfc(string rfc)
        => rfc.ToUpperInvariant().Replace(" ", string.Empty);
}
