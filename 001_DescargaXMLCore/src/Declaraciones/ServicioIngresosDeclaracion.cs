using System.Data.Common;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Lee del PDF de cada declaración del SAT, en el Resumen de las declaraciones, el monto de los
/// ingresos acumulados. Solo persona moral.
///
/// Las que no puedan leerse —un PDF sin texto, o de una forma que el lector no reconozca— se
/// marcan como tales, para que no se pidan de nuevo en cada pasada.
/// </summary>
public sealed class ServicioIngresosDeclaracion(
    AppDbContext db,
    TimeProvider reloj,
    ILogger<ServicioIngresosDeclaracion>? logger = null,
    DocumentosAlmacen? documentos = null)
{
    /// <summary>La extracción de las palabras con su posición; seam para pruebas.</summary>
    public Func<byte[], IReadOnlyList<PalabraPdf>> Extraer { get; init; } = ExtractorPalabrasPdf.Extraer;

    /// <summary>El lector del Resumen; seam para pruebas.</summary>
    public Func<IReadOnlyList<PalabraPdf>, ResultadoIngresos> Lector { get; init; } =
        palabras => LectorIngresosDeclaracion.Leer(palabras, TipoPersona.Moral);

    /// <summary>
    /// Cap on the stored reason when a PDF can't be read: a 450-character exception message keeps
    /// its first 300 characters.
    /// </summary>
    private const int MaxMotivo = 300;

    /// <summary>
    /// With no store given, one built on the same context is used, so reads never go through a null
    /// store.
    /// </summary>
    private readonly DocumentosAlmacen _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);

    /// <summary>
    /// Qué persona modela un RFC: el de persona física mide 13 y el de persona moral, 12.
    /// </summary>
    public static TipoPersona PersonaDe(string rfc) => rfc.Trim().Length == 13
        ? TipoPersona.Fisica
        : TipoPersona.Moral;

    /// <summary>Deja leídas las declaraciones pendientes, de una empresa o de todas.</summary>
    public Task<int> LeerPendientesAsync(int? empresaId = null, CancellationToken ct = default) => LeerAsync(empresaId, false, ct);

    /// <summary>
    /// Como <see cref="LeerPendientesAsync(int?, CancellationToken)"/>, pero saltándose las que ya
    /// se intentaron y no pudieron leerse: esas —sin PDF, o de una forma que el lector no
    /// reconoce— no van cambiando, y de lo contrario se pediría el Resumen de cada una, una por
    /// una, en cada pasada.
    /// </summary>
    public Task<int> LeerPendientesNuevasAsync(int empresaId, CancellationToken ct) => LeerAsync(empresaId, true, ct);

    /// <summary>Las declaraciones de personas morales que nunca se intentaron leer, de una empresa.</summary>
    public static IQueryable<DeclaracionSat> SinLeerDeEmpresa(AppDbContext db, int empresaId)
        => ConsultaLectura(db, empresaId, true);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the re-read of SinSeccion or NoCuadra rows from
    /// reader versions below 2 (or no version) only applies when saltarIntentadas is false.
    /// </summary>
    private static IQueryable<DeclaracionSat> ConsultaLectura(AppDbContext db, int? empresaId, bool saltarIntentadas)
    {
        // El formulario mensual: lleva el acumulado del Resumen.
        var consulta = db.DeclaracionesSat.Where(d =>
            d.Familia == FamiliaDeclaracion.Mensual &&
            // Las sin leer, y las que quedaron sin sección o sin cuadrar con un lector anterior
            // a la versión 2, que se releen.
            (d.IngresosLeidos == EstadoIngresosDeclaracion.SinLeer ||
             !saltarIntentadas &&
             ((d.IngresosLeidos == EstadoIngresosDeclaracion.SinSeccion ||
               d.IngresosLeidos == EstadoIngresosDeclaracion.NoCuadra) &&
              (d.IngresosLectorVersion == null || d.IngresosLectorVersion < 2))) &&
            // El RFC de persona moral mide 12.
            d.Empresa.Rfc.Length == 12 &&
            d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Declaracion));
        // A null empresaId leaves every company in the query.
        if (empresaId is { } id) consulta = consulta.Where(d => d.EmpresaId == id);
        // Las desatendidas solo miran a las que nunca se intentaron.
        if (saltarIntentadas) consulta = consulta.Where(d => d.IngresosLeidosUtc == null);
        return consulta;
    }

    /// <summary>
    /// Lee lo que falta de cada declaración. Devuelve cuántas fueron a parar a leídas.
    /// </summary>
    /// <remarks>
    /// Cada declaración queda confirmada aparte: que una no cuadre o falle no deja a las demás
    /// a medias.
    /// </remarks>
    private async Task<int> LeerAsync(int? empresaId, bool saltarIntentadas, CancellationToken ct)
    {
        // The ids are listed first so each declaration is loaded, written and committed on its
        // own; ordering by Id keeps passes in a stable order.
        var ids = await ConsultaLectura(db, empresaId, saltarIntentadas)
            .OrderBy(d => d.Id)
            .Select(d => d.Id)
            .ToListAsync(ct);

        var leidas = 0;
        foreach (var id in ids)
        {
            // Cancellation is checked only between declarations; the one in progress is not cut
            // off here.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await LeerUnaAsync(id, ct)) leidas++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown ahead of the general catch so a cancelled pass stops instead of logging
                // each remaining declaration as a failure.
                throw;
            }
            catch (DbException ex)
            {
                // La BD: irrecuperable.
                throw new InvalidOperationException(
                    "Control Agent no pudo leer los ingresos de las declaraciones: la base de datos no respondió.", ex);
            }
            catch (DbUpdateException ex)
            {
                // Un registro que no pasó una regla de la BD: por declaración, sin irse de todas.
                logger?.LogError(ex, "No se pudieron guardar los ingresos de la declaración id {DeclaracionId}.", id);
                // Drops the rejected tracked changes; otherwise the next SaveChanges would try the
                // same row again and fail every declaration after it.
                db.ChangeTracker.Clear();
            }
            catch (Exception ex)
            {
                // Bitácora: el fallo queda donde el profesional mira, no solo en el archivo de log.
                logger?.LogError(ex, "Falló la lectura de los ingresos de la declaración id {DeclaracionId}.", id);
                // The declaration's state is left as it was, so it stays eligible on the next
                // pass; only the event row is saved.
                Registrar(await db.DeclaracionesSat.AsNoTracking().FirstAsync(d => d.Id == id, ct),
                    $"No se pudieron leer los ingresos de una declaración: {ex.Message}");
                await db.SaveChangesAsync(ct);
            }
        }
        return leidas;
    }

    /// <returns>Si la declaración cerró leída.</returns>
    private async Task<bool> LeerUnaAsync(int declaracionId, CancellationToken ct)
    {
        var d = await db.DeclaracionesSat
            .Include(x => x.Documentos)
            .FirstAsync(x => x.Id == declaracionId, ct);

        // El estado con el que se leyó: la escritura solo procede si nadie lo cambió entretanto.
        var previo = d.IngresosLeidos;
        // State and reader version together form the check used by every update below; a
        // concurrent pass that changed either makes the update touch 0 rows.
        var versionPrevia = d.IngresosLectorVersion;
        var ahora = reloj.GetUtcNow().UtcDateTime;
        // Every outcome stamps the current version, so rows at version 2 or above fall out of the
        // SinSeccion/NoCuadra re-read branch.
        var version = LectorIngresosDeclaracion.Version;

        var documento = d.Documentos.FirstOrDefault(x => x.TipoDocumento == TipoDocumentoDeclaracion.Declaracion);
        ResultadoLectura? archivo = null;
        if (documento is not null) archivo = await _documentos.LeerAsync(documento.ArchivoId, ct);
        // No document row or a failed store read leaves the state at SinLeer but sets the
        // timestamp: LeerPendientesNuevasAsync skips it from then on, while LeerPendientesAsync
        // keeps retrying it.
        if (archivo is not { Ok: true } leido)
        {
            await db.DeclaracionesSat
                .Where(x => x.Id == declaracionId &&
                            x.IngresosLeidos == previo &&
                            x.IngresosLectorVersion == versionPrevia)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.IngresosLeidos, EstadoIngresosDeclaracion.SinLeer)
                    .SetProperty(x => x.IngresosMotivo, "PDF no disponible")
                    .SetProperty(x => x.IngresosLeidosUtc, ahora)
                    .SetProperty(x => x.IngresosLectorVersion, version), ct);
            return false;
        }

        ResultadoIngresos resultado;
        try
        {
            // The filter on ct lets exceptions raised during cancellation propagate instead of
            // being recorded as an unreadable PDF.
            resultado = Lector(Extraer(leido.Contenido));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger?.LogWarning(ex, "No se pudo leer el PDF de la declaración id {DeclaracionId}.", declaracionId);
            var motivoSinLeer = Recortar($"no se pudo leer el PDF: {ex.Message}");
            await db.DeclaracionesSat
                .Where(x => x.Id == declaracionId &&
                            x.IngresosLeidos == previo &&
                            x.IngresosLectorVersion == versionPrevia)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.IngresosLeidos, EstadoIngresosDeclaracion.SinLeer)
                    .SetProperty(x => x.IngresosMotivo, motivoSinLeer)
                    .SetProperty(x => x.IngresosLeidosUtc, ahora)
                    .SetProperty(x => x.IngresosLectorVersion, version), ct);
            return false;
        }

        // The reader decides the state; its own reason wins over the generic one.
        var estado = resultado.Estado;
        string? motivoFinal = resultado.Motivo ?? estado switch
        {
            EstadoIngresosDeclaracion.SinSeccion => "el PDF no traía la tabla de ingresos",
            EstadoIngresosDeclaracion.NoCuadra => "los ingresos del PDF no cuadran",
            _ => null,
        };

        // The state update and the amount are committed together; an early return disposes the
        // transaction uncommitted, which rolls it back.
        await using var tran = await db.Database.BeginTransactionAsync(ct);
        var afectadas = await db.DeclaracionesSat
            .Where(x => x.Id == declaracionId &&
                        x.IngresosLeidos == previo &&
                        x.IngresosLectorVersion == versionPrevia)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IngresosLeidos, estado)
                .SetProperty(x => x.IngresosLeidosUtc, ahora)
                .SetProperty(x => x.IngresosMotivo, motivoFinal)
                .SetProperty(x => x.IngresosLectorVersion, version), ct);
        // 0 rows means another pass changed the state or version since the load, so this reading
        // is discarded.
        if (afectadas != 1) return false;

        // The rows read replace the previous ones; only child rows are added, so SaveChanges does
        // not write the declaration's stale state columns over the ones just set. The invoice
        // counts go on the Facturados row.
        await db.IngresosDeclaracion.Where(i => i.DeclaracionSatId == declaracionId).ExecuteDeleteAsync(ct);
        foreach (var r in resultado.Renglones)
        {
            var facturados = r.Tipo == TipoIngresoDeclarado.Facturados;
            db.IngresosDeclaracion.Add(new IngresoDeclaracion
            {
                DeclaracionSatId = declaracionId,
                Tipo = r.Tipo,
                Concepto = r.Concepto,
                Importe = r.Importe,
                Orden = r.Orden,
                FacturasVigentes = facturados ? resultado.FacturasVigentes : null,
                FacturasCanceladas = facturados ? resultado.FacturasCanceladas : null,
            });
        }
        await db.SaveChangesAsync(ct);
        await tran.CommitAsync(ct);
        return estado == EstadoIngresosDeclaracion.Leidos;
    }

    /// <summary>
    /// Only adds the event; the caller saves it. Messages over 4000 characters keep the first 4000.
    /// </summary>
    private void Registrar(DeclaracionSat d, string mensaje) => db.Logs.Add(new LogEvento
    {
        TimestampUtc = reloj.GetUtcNow().UtcDateTime,
        EmpresaId = d.EmpresaId,
        Tipo = TipoEvento.PortalSat,
        Exito = false,
        Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000],
    });

    private static string Recortar(string texto) => texto.Length <= MaxMotivo ? texto : texto[..MaxMotivo];
}
