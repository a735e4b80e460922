using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Lee la tabla de obligaciones del PDF de cada constancia y deja sus filas importadas.
/// Corre al descargar la constancia y sanea las ya descargadas; la reemplaza completa en cada
/// pasada, así que la tabla siguiente pisa a la vieja.
/// </summary>
public class ServicioObligaciones(DescargaXML.Core.Datos.AppDbContext db, TimeProvider reloj, DescargaXML.Core.Almacen.DocumentosAlmacen? documentos = null)
{
    /// <summary>
    /// Descriptions over 500 characters are cut to 500; a null description stays null.
    /// </summary>
    private const int MaxDescripcion = 500;

    /// <remarks>
    /// El lector del PDF de la constancia; seam para pruebas.
    /// </remarks>
    public Func<byte[], IReadOnlyList<ObligacionLeida>> Lector { get; set; } = LectorObligacionesConstancia.LeerPdf;

    private readonly DescargaXML.Core.Almacen.DocumentosAlmacen _documentos = documentos ?? DescargaXML.Core.Almacen.DocumentosAlmacen.SinAlmacen(db);

    /// <summary>Lee el archivo de una constancia ya descargada (se apunta o se sanea).</summary>
    public async Task LeerConstanciaAsync(int constanciaId, CancellationToken ct)
    {
        var constancia = await db.ConstanciasFiscales.FirstOrDefaultAsync(c => c.Id == constanciaId, ct);
        // A constancia deleted since it was listed is ignored.
        if (constancia is null) return;

        var ahora = reloj.GetUtcNow().UtcDateTime;
        // Solo la constancia más reciente de la empresa trae la verdad en este momento;
        // las anteriores son respaldo. ¿Hay una más reciente?
        if (await db.ConstanciasFiscales.AnyAsync(c =>
                c.EmpresaId == constancia.EmpresaId && c.Id != constancia.Id &&
                (c.DescargadaUtc > constancia.DescargadaUtc ||
                 (c.DescargadaUtc == constancia.DescargadaUtc && c.Id > constancia.Id)), ct))
        {
            // A superseded constancia is marked read without touching the obligations, so an older
            // table never overwrites the newer one; equal DescargadaUtc is broken by the higher
            // Id.
            constancia.ObligacionesLeidasUtc = ahora;
            await db.SaveChangesAsync(ct);
            return;
        }

        var archivo = await _documentos.LeerAsync(constancia.ArchivoId, ct);
        if (!archivo.Ok)
        {
            // An unreadable file is marked read with no event and is not retried.
            constancia.ObligacionesLeidasUtc = ahora;
            await db.SaveChangesAsync(ct);
            return;
        }

        IReadOnlyList<ObligacionLeida>? leidas = null;
        string? motivo = null;
        try
        {
            leidas = Lector(archivo.Contenido);
            // An empty table counts as a failure, so existing obligations are kept.
            if (leidas.Count == 0) motivo = "no se encontró la tabla de obligaciones";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            motivo = ex.Message;
        }

        if (leidas is null || leidas.Count == 0)
        {
            // Sin parsear no hacemos nada: las que ya estén quedan para revisión del profesional, y
            // la constancia queda apuntada como leída para que no se reintente en cada pasada.
            db.Logs.Add(new LogEvento
            {
                TimestampUtc = ahora,
                EmpresaId = constancia.EmpresaId,
                Tipo = TipoEvento.PortalSat,
                Exito = false,
                Mensaje = PortalSat.ServicioIntentosPortalSat.Recortar(
                    $"No se pudo leer la tabla de obligaciones de la constancia {constancia.Id}: {motivo}"),
            });
        }
        else
        {
            // Replacement is by company, so rows imported from older constancias are removed as
            // well.
            var actuales = await db.ObligacionesFiscales
                .Where(o => o.EmpresaId == constancia.EmpresaId)
                .ToListAsync(ct);
            // Sin ExecuteDelete masivo para evitar edge cases con tracking en test (se refleja después del SaveChanges).
            db.ObligacionesFiscales.RemoveRange(actuales);

            foreach (var o in leidas)
            {
                db.ObligacionesFiscales.Add(new ObligacionFiscal
                {
                    EmpresaId = constancia.EmpresaId,
                    ConstanciaFiscalId = constancia.Id,
                    Descripcion = o.Descripcion?.Length > MaxDescripcion ? o.Descripcion[..MaxDescripcion] : o.Descripcion,
                    FechaInicio = o.FechaInicio,
                    Familia = o.Familia,
                });
            }

            // Rows the reader gave no family are still imported; they are only listed in an event
            // marked as success.
            var fuera = leidas.Where(o => o.Familia is null).Select(o => o.Descripcion).ToList();
            if (fuera.Count > 0)
            {
                db.Logs.Add(new LogEvento
                {
                    TimestampUtc = ahora,
                    EmpresaId = constancia.EmpresaId,
                    Tipo = TipoEvento.PortalSat,
                    Exito = true,
                    Mensaje = PortalSat.ServicioIntentosPortalSat.Recortar(
                        "Obligaciones que Control Agent no revisa: " + string.Join("; ", fuera)),
                });
            }
        }

        // Set on both branches; this single save commits the removals, additions and events
        // together.
        constancia.ObligacionesLeidasUtc = ahora;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Pasada desatendida: deja importadas las constancias todavía sin leer.
    /// </summary>
    public async Task LeerPendientesAsync(CancellationToken ct)
    {
        // Oldest first; older constancias of a company that has a newer one are only marked read.
        var ids = await db.ConstanciasFiscales
            .Where(c => c.ObligacionesLeidasUtc == null)
            .OrderBy(c => c.DescargadaUtc)
            .ThenBy(c => c.Id)
            .Select(c => c.Id)
            .ToListAsync(ct);

        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            await LeerConstanciaAsync(id, ct);
        }
    }

}
