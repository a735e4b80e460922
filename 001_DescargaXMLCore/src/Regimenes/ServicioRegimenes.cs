using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Lee la tabla de regímenes del PDF de cada constancia y deja sus filas importadas.
/// Corre al descargar la constancia y en la pasada desatendida, y sanea las ya descargadas;
/// la reemplaza completa en cada pasada.
/// </summary>
public class ServicioRegimenes(Datos.AppDbContext db, TimeProvider reloj, IAvisoPendientes? aviso = null, DocumentosAlmacen? documentos = null)
{
    /// <summary>
    /// Descriptions over 300 characters are cut to 300.
    /// </summary>
    private const int MaxDescripcion = 300;

    private readonly IAvisoPendientes? _aviso = aviso;

    private readonly DocumentosAlmacen _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);

    /// <remarks>
    /// El lector del PDF de la constancia; seam para pruebas.
    /// </remarks>
    public Func<byte[], IReadOnlyList<RegimenLeido>> Lector { get; set; } = LectorRegimenesConstancia.LeerPdf;

    /// <summary>Lee el archivo de una constancia ya descargada (se apunta o se sanea).</summary>
    public async Task LeerConstanciaAsync(int constanciaId, CancellationToken ct)
    {
        var constancia = await db.ConstanciasFiscales.FirstOrDefaultAsync(c => c.Id == constanciaId, ct);
        if (constancia is null) return;

        var ahora = reloj.GetUtcNow().UtcDateTime;
        var archivo = await _documentos.LeerAsync(constancia.ArchivoId, ct);
        // An unreadable file is marked read with no event and is not retried.
        if (!archivo.Ok)
        {
            constancia.RegimenesLeidosUtc = ahora;
            await db.SaveChangesAsync(ct);
            return;
        }

        // Ejecución aislada: un PDF con forma inesperada no tumba la pasada ni deja a medias
        // las filas.
        IReadOnlyList<RegimenLeido> leidos;
        try
        {
            leidos = Lector(archivo.Contenido);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Bitácora: la constancia queda apuntada como leída, así que sin esto el fallo
            // se iba solo al archivo de log, lejos del lugar donde el profesional mira.
            leidos = Array.Empty<RegimenLeido>();
            db.Logs.Add(new LogEvento
            {
                TimestampUtc = ahora,
                EmpresaId = constancia.EmpresaId,
                Tipo = TipoEvento.PortalSat,
                Exito = false,
                Mensaje = PortalSat.ServicioIntentosPortalSat.Recortar(
                    $"No se pudo leer la tabla de regímenes de la constancia {constancia.Id}: {ex.Message}"),
            });
        }
        // Replacement is per constancia, so each constancia keeps its own rows; after a reader
        // failure leidos is empty, so this constancia's rows are removed and none added.
        var actuales = await db.RegimenesConstancia
            .Where(r => r.ConstanciaFiscalId == constancia.Id)
            .ToListAsync(ct);
        // Sin ExecuteDelete masivo para mantener consistencia con el tracking del test.
        db.RegimenesConstancia.RemoveRange(actuales);

        foreach (var r in leidos)
        {
            db.RegimenesConstancia.Add(new RegimenConstancia
            {
                ConstanciaFiscalId = constancia.Id,
                Clave = r.Clave,
                Descripcion = r.Descripcion.Length > MaxDescripcion
                    ? r.Descripcion[..MaxDescripcion]
                    : r.Descripcion,
                FechaInicio = r.FechaInicio,
                FechaFin = r.FechaFin,
            });
        }

        // Sanea o apunta: con leídas en cero también marca, para no reintentar en cada nocturna.
        constancia.RegimenesLeidosUtc = ahora;
        // One save commits the removals, additions, event and mark together.
        await db.SaveChangesAsync(ct);
        // Runs after the save so the reevaluation sees the committed rows.
        _aviso?.Reevaluar(
            [constancia.EmpresaId],
            FuentePendientes.Validaciones);
    }

    /// <summary>
    /// Pasada desatendida: deja importadas las constancias todavía sin leer (puntos 4.42 y 4.43).
    /// </summary>
    public async Task LeerPendientesAsync(CancellationToken ct)
    {
        // Oldest first, so a company's newest constancia is written last.
        var ids = await db.ConstanciasFiscales
            .Where(c => c.RegimenesLeidosUtc == null)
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
