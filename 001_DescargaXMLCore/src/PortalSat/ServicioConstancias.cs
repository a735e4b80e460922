using System.IO.Compression;
using System.Net.Http;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Servicio del documento "constancia de situación fiscal" del Portal del SAT: descarga la constancia
/// en PDF con la efirma de la empresa, la guarda y lee de ella sus obligaciones y regímenes.
///
/// La constancia se descarga una vez al mes por empresa; si ya se bajó desde que se creó el intento,
/// el intento se da por exitoso sin volver a bajarla.
/// </summary>
public class ServicioConstancias : IDocumentoPortalSat
{
    /// <summary>Tope de tiempo de un intento.</summary>
    private static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(6);

    private readonly AppDbContext _db;
    private readonly IClientePortalSat _cliente;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly Declaraciones.ServicioObligaciones _obligaciones;
    private readonly Declaraciones.ServicioRegimenes? _regimenes;
    private readonly DocumentosAlmacen _documentos;

    public ServicioConstancias(
        AppDbContext db,
        IClientePortalSat cliente,
        ServicioIntentosPortalSat intentos,
        Declaraciones.ServicioObligaciones obligaciones,
        Declaraciones.ServicioRegimenes? regimenes = null,
        DocumentosAlmacen? documentos = null)
    {
        _obligaciones = obligaciones;
        _regimenes = regimenes;
        _db = db;
        _cliente = cliente;
        _intentos = intentos;
        // Without a store, DocumentosAlmacen.SinAlmacen(db) is used, so saving and reading go
        // through that instance.
        _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    public TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.Constancia;
    private DateTime Ahora => _intentos.Ahora;

    /// <summary>
    /// Empresas activas con su efirma cargada. No filtra por las que tengan RFC: el RFC lo trae la
    /// constancia, así que una empresa entra con los datos de acceso y se descarga al intentarla.
    /// En orden de id.
    /// </summary>
    public async Task<IReadOnlyList<int>> EmpresasPorIntentarAsync(CancellationToken ct)
        => await PorIntentar().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    /// <summary>
    /// This uses the same filter as EmpresasPorIntentarAsync, so a company that got its certificate
    /// or an attempt in the meantime is no longer due.
    /// </summary>
    public Task<bool> DebeIntentarseAsync(int empresaId, CancellationToken ct)
        => PorIntentar().AnyAsync(e => e.Id == empresaId, ct);

    /// <summary>
    /// Empresa activa con los datos de acceso completos, sin constancia descargada en el mes en curso
    /// y sin un intento vivo.
    /// </summary>
    private IQueryable<Empresa> PorIntentar()
    {
        // Month bounds are taken in Mexico time and turned into UTC. The range is half-open,
        // [inicio, fin), so a download at exactly fin belongs to the next month.
        var (inicio, fin) = HoraMexico.MesEnCursoUtc(Ahora);
        return _db.Empresas
            .Where(e => e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null)
            .Where(e => !_db.ConstanciasFiscales.Any(c =>
                c.EmpresaId == e.Id && c.DescargadaUtc >= inicio && c.DescargadaUtc < fin))
            .Where(e => !_intentos.Vivos(TipoDocumentoPortalSat.Constancia).Any(i => i.EmpresaId == e.Id));
    }

    /// <summary>
    /// Toma un intento y lo trata: descargar el PDF y guardarlo. Si el portal no
    /// entrega un PDF válido, el fallo se registra con el paso en el que ocurrió.
    /// </summary>
    public async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        var intento = await _intentos.CargarAsync(intentoId, ct);
        // An attempt that cannot be loaded ends the call with nothing saved or logged.
        if (intento == null)
        {
            return;
        }
        var empresa = intento.Empresa!;

        // Ya se bajó desde que se creó el intento: no se vuelve a bajar.
        var yaDescargada = await _db.ConstanciasFiscales
            .Where(c => c.EmpresaId == empresa.Id && c.DescargadaUtc >= intento.CreadoUtc)
            .OrderByDescending(c => c.DescargadaUtc)
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(ct);
        // The skip path never calls MarcarEnProcesoAsync. The attempt goes straight to Exitoso and
        // is stored with its log in a single save.
        if (yaDescargada.HasValue)
        {
            var ahoraOmision = Ahora;
            intento.Estado = EstadoIntentoPortalSat.Exitoso;
            intento.ConstanciaFiscalId = yaDescargada;
            intento.PasoFallido = null;
            intento.Mensaje = "Omitido: la constancia ya se había bajado.";
            intento.TerminadoUtc = ahoraOmision;
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = ahoraOmision,
                EmpresaId = empresa.Id,
                Tipo = TipoEvento.PortalSat,
                Exito = true,
                Mensaje = "Omitido: la constancia ya se había bajado.",
            });
            await _db.SaveChangesAsync(ct);
            return;
        }

        await _intentos.MarcarEnProcesoAsync(intento, ct);

        var resultado = await _intentos.DescargarConEfirmaAsync(
            intento,
            LimiteIntento,
            (credenciales, token) => _cliente.DescargarConstanciaAsync(credenciales, empresa.Rfc, token),
            (paso, mensaje) => ResultadoConstancia.Fallo(paso, mensaje, null),
            ct);

        var ahora = Ahora;

        // El PDF se normaliza y se comprueba: si el portal entregara otra cosa se trata como fallo,
        // con su paso, y no se guarda un archivo que no sea un PDF.
        byte[]? pdf = null;
        if (resultado.Exito)
        {
            pdf = ValidadorPdf.Normalizar(resultado.Pdf);
            if (pdf == null)
            {
                // An invalid PDF is recorded as step 6. The session-close result from the download
                // is kept so it still appears in the message.
                resultado = ResultadoConstancia.Fallo(6, "El portal no entregó un PDF válido", resultado.CierreSesion);
            }
        }

        string mensaje;
        if (pdf != null)
        {
            intento.ConstanciaFiscal = new ConstanciaFiscal
            {
                EmpresaId = empresa.Id,
                DescargadaUtc = ahora,
                Origen = intento.Origen,
                PdfPorGuardar = pdf,
                TamanoBytes = pdf.Length,
            };
            intento.Estado = EstadoIntentoPortalSat.Exitoso;
            intento.PasoFallido = null;
            intento.Mensaje = null;
            mensaje = ServicioIntentosPortalSat.ConCierre(
                $"Constancia descargada ({pdf.Length} bytes, origen {intento.Origen})", resultado.CierreSesion);
        }
        else
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            // A failure without a reported step is stored as step 0.
            intento.PasoFallido = resultado.PasoFallido ?? 0;
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(resultado.Mensaje);
            mensaje = ServicioIntentosPortalSat.ConCierre(
                $"Constancia falló en el paso {intento.PasoFallido}: {intento.Mensaje}", resultado.CierreSesion);
        }

        // This is called before the save, so the certificate, the attempt and the log are
        // persisted together by the next SaveChangesAsync.
        _intentos.RegistrarResultado(intento, ahora, pdf != null, mensaje);
        await _db.SaveChangesAsync(ct);

        // Con la constancia ya guardada se leen sus obligaciones. Es una lectura aparte, al final y con su
        // propio guardado: un fallo al leer no debe perder ni la constancia ni el intento.
        if (pdf != null)
        {
            // The Id exists only after the SaveChangesAsync above, so the reading has to come
            // after that save.
            var constanciaId = intento.ConstanciaFiscal!.Id; // asignado por el guardado de arriba
            try
            {
                await _obligaciones.LeerConstanciaAsync(constanciaId, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                try
                {
                    // Se descarta lo que haya dejado la lectura; el fallo se anota y se guarda aparte.
                    _db.ChangeTracker.Clear();
                    _db.Logs.Add(new LogEvento
                    {
                        TimestampUtc = Ahora,
                        EmpresaId = empresa.Id,
                        Tipo = TipoEvento.PortalSat,
                        Exito = false,
                        Mensaje = ServicioIntentosPortalSat.Recortar(
                            $"No se pudo guardar las obligaciones de la constancia {constanciaId}: {ex.Message}"),
                    });
                    // CancellationToken.None is used so the failure log is not cut short once it
                    // is being written.
                    await _db.SaveChangesAsync(CancellationToken.None);
                }
                catch (Exception)
                {
                    // If even the log cannot be saved, the tracker is cleared so the pending entry
                    // does not ride along with a later save.
                    _db.ChangeTracker.Clear();
                }
            }

            if (_regimenes != null)
            {
                try
                {
                    await _regimenes.LeerConstanciaAsync(constanciaId, ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A regimes failure is not logged. Clearing the tracker only keeps half-made
                    // changes out of later saves.
                    _db.ChangeTracker.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Un estado por cada empresa activa. "Lista" vale solo para el mes en curso: de un mes a otro
    /// vuelve a estar pendiente. Donde no hay constancia se muestra el último fallido.
    /// </summary>
    public async Task<IReadOnlyList<EstadoConstanciaEmpresa>> EstadosAsync(IReadOnlyCollection<int>? soloEmpresas, CancellationToken ct)
    {
        var ahora = Ahora;
        var (inicio, fin) = HoraMexico.MesEnCursoUtc(ahora);

        // A partir del día 5 del mes el fallo se marca como retraso.
        var diaEnCurso = HoraMexico.DesdeUtc(ahora).Day;

        var empresas = await _db.Empresas
            .Where(e => e.Activa && (soloEmpresas == null || soloEmpresas.Contains(e.Id)))
            .OrderBy(e => e.RazonSocial)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);

        // This loads every certificate, not just this month's. It is sorted newest first so
        // archivos[0] is the latest; Id breaks ties on equal timestamps.
        var descargas = await _db.ConstanciasFiscales
            .OrderByDescending(c => c.DescargadaUtc).ThenByDescending(c => c.Id)
            .Select(c => new { c.EmpresaId, Fila = new ConstanciaListada(c.Id, c.DescargadaUtc, c.Origen, c.TamanoBytes, null) })
            .ToListAsync(ct);
        var pedidos = await _intentos.PedidosClaudeAsync(TipoDocumentoPortalSat.Constancia, ct);
        var intentos = await _intentos.Vivos(TipoDocumentoPortalSat.Constancia)
            .Select(i => new { i.EmpresaId, i.Estado, i.Origen, i.SolicitadoPorUsuarioId })
            .ToListAsync(ct);
        // Only this month's attempts are loaded, oldest first, so LastOrDefault gives the most
        // recent one.
        var todosIntentos = await _db.IntentosPortalSat
            .Where(i => i.TipoDocumento == TipoDocumentoPortalSat.Constancia
                     && i.CreadoUtc >= inicio && i.CreadoUtc < fin)
            .OrderBy(i => i.CreadoUtc).ThenBy(i => i.Id)
            .Select(i => new
            {
                i.EmpresaId, i.Origen, i.Estado, i.CreadoUtc, i.PasoFallido, i.Mensaje,
                i.SolicitadoPorUsuarioId,
            })
            .ToListAsync(ct);

        var nombres = await _intentos.NombresUsuariosAsync(
            intentos.Select(v => v.SolicitadoPorUsuarioId)
                .Concat(todosIntentos.Select(i => i.SolicitadoPorUsuarioId))
                .OfType<int>(), ct);

        var salida = new List<EstadoConstanciaEmpresa>();
        foreach (var e in empresas)
        {
            // PedidoPor is looked up by certificate id and stays null when there is no entry.
            var archivos = descargas.Where(c => c.EmpresaId == e.Id).Select(c => c.Fila with { PedidoPor = pedidos.GetValueOrDefault(c.Fila.Id) }).ToList();
            var deEmpresa = todosIntentos.Where(i => i.EmpresaId == e.Id).ToList();
            var fallidos = deEmpresa.Where(i => i.Estado == EstadoIntentoPortalSat.Fallido).ToList();
            var ultimoFallido = fallidos.LastOrDefault();

            EstadoMes estado;
            // Precedence is: in process, then queued, then ready, then failed, then pending. A
            // live attempt hides an already downloaded certificate.
            if (intentos.Any(i => i.EmpresaId == e.Id && i.Estado == EstadoIntentoPortalSat.EnProceso))
            {
                estado = EstadoMes.EnProceso;
            }
            else if (intentos.Any(i => i.EmpresaId == e.Id))
            {
                estado = EstadoMes.EnCola;
            }
            else if (archivos.Any(c => c.DescargadaUtc >= inicio && c.DescargadaUtc < fin))
            {
                estado = EstadoMes.Lista;
            }
            else if (deEmpresa.LastOrDefault()?.Estado == EstadoIntentoPortalSat.Fallido)
            {
                // The day is taken in Mexico time. A failure retries tomorrow on days 1 to 4; from
                // day 5 the month has no more automatic attempts.
                estado = diaEnCurso >= 5 ? EstadoMes.FallidaSinIntentos : EstadoMes.FallidaReintentaManana;
            }
            else
            {
                estado = EstadoMes.Pendiente;
            }

            // The failed step and message are shown only when there is no file this month and the
            // latest attempt was not successful. They come from the latest failed attempt, which
            // may be older than the latest attempt.
            var sinExito = !archivos.Any(c => c.DescargadaUtc >= inicio && c.DescargadaUtc < fin)
                           && deEmpresa.LastOrDefault()?.Estado != EstadoIntentoPortalSat.Exitoso;
            var vivo = intentos
                .Where(i => i.EmpresaId == e.Id)
                .OrderBy(i => i.Estado == EstadoIntentoPortalSat.EnProceso ? 0 : 1)
                .FirstOrDefault();
            var ultimo = deEmpresa.LastOrDefault();
            var (esUsuario, quien) = ServicioIntentosPortalSat.SolicitanteDe(
                vivo != null ? vivo.Origen : ultimo?.Origen ?? OrigenLote.Manual,
                vivo != null ? vivo.SolicitadoPorUsuarioId : ultimo?.SolicitadoPorUsuarioId,
                nombres);

            salida.Add(new EstadoConstanciaEmpresa(
                e.Id,
                e.Rfc,
                e.RazonSocial,
                estado,
                fallidos.Count(i => i.Origen == OrigenLote.Automatico),
                archivos.Count > 0 ? archivos[0].DescargadaUtc : null,
                sinExito ? ultimoFallido?.PasoFallido : null,
                sinExito ? ultimoFallido?.Mensaje : null,
                archivos,
                esUsuario,
                quien));
        }

        return salida;
    }

    /// <summary>La empresa de una constancia, o null si ya no está.</summary>
    public Task<int?> EmpresaIdDeAsync(int constanciaId, CancellationToken ct)
        => _db.ConstanciasFiscales
            .AsNoTracking().Where(x => x.Id == constanciaId)
            .Select(x => (int?)x.EmpresaId)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// El PDF de una constancia ya descargada, leído del almacén de documentos, con un nombre
    /// legible tipo "CSF_RFC_2026-05-01.pdf".
    /// </summary>
    public async Task<DescargaPdf?> ObtenerPdfAsync(int constanciaId, CancellationToken ct)
    {
        var constancia = await _db.ConstanciasFiscales
            .Where(x => x.Id == constanciaId)
            .Select(x => new { x.Empresa!.Rfc, x.DescargadaUtc, x.ArchivoId })
            .FirstOrDefaultAsync(ct);
        if (constancia == null)
        {
            return null;
        }

        var descargada = HoraMexico.DesdeUtc(constancia.DescargadaUtc);
        // The file name uses the download date in Mexico time, not the UTC date.
        var nombre = $"CSF_{constancia.Rfc}_{descargada:yyyy-MM-dd}.pdf";
        var leido = await _documentos.LeerAsync(constancia.ArchivoId, ct);
        return new DescargaPdf(nombre, leido);
    }
}
