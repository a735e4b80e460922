/*
 * Checks a company's SAT Buzón Tributario and stores what it reads. EmpresasPorRevisarAsync and
 * DebeRevisarseAsync choose the companies due for a check today in Mexico time.
 * EjecutarIntentoAsync loads an attempt, marks it in process and builds a ConsultaBuzon with the
 * PDFs already stored per folio. It runs the client through the e-signature helper, then
 * GuardarAsync writes notifications, notifications to open, cancellation requests and
 * communications. The outcome decides the attempt's state and message. Both methods share the same
 * AppDbContext: GuardarAsync saves its own rows first, and the attempt itself is saved last.
 */
using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>Revisa el Buzón Tributario (Mis notificaciones y Mis comunicados).</summary>
/// <remarks>
/// Guarda las notificaciones de los últimos seis meses con sus PDF (aviso, acto y acuse), que solo se aceptan si
/// corresponden a su folio; las notificaciones por abrir; las solicitudes de cancelación y los comunicados.
/// </remarks>
public sealed class ServicioBuzonTributario : IDocumentoPortalSat
{
    /// <summary>El prefijo del mensaje cuando el SAT pidió firmar en el Buzón.</summary>
    public const string PrefijoPidioFirmar = "El SAT pidió firmar en ";

    /// <summary>
    /// MaxFolio, MaxIdComunicado and MaxUuid decide whether a row is kept, and rows over them are
    /// skipped and counted in a warning. MaxTipo and MaxAsunto only truncate text through Cortar.
    /// </summary>
    private const int MaxFolio = 30;
    private const int MaxIdComunicado = 30;
    private const int MaxUuid = 36;
    private const int MaxTipo = 10;
    private const int MaxAsunto = 300;
    /// <summary>
    /// Passed to DescargarConEfirmaAsync as the time limit for the portal attempt.
    /// </summary>
    private static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(8);

    private readonly AppDbContext _db;
    private readonly IClienteBuzonTributario _cliente;
    private readonly ServicioIntentosPortalSat _intentos;

    public ServicioBuzonTributario(AppDbContext db, IClienteBuzonTributario cliente, ServicioIntentosPortalSat intentos)
    {
        _db = db; _cliente = cliente; _intentos = intentos;
    }

    /// <summary>
    /// Selects this service's attempts, both the live ones and those created today, when deciding
    /// which companies still need a check.
    /// </summary>
    public TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.BuzonTributario;

    /// <summary>
    /// The text follows PrefijoPidioFirmar in the attempt message. Any step value not listed falls
    /// to the generic text instead of throwing.
    /// </summary>
    public static string NombrePaso(PasoBuzon p) => p switch
    {
        PasoBuzon.Entrada => "la entrada",
        PasoBuzon.Notificaciones => "Mis notificaciones",
        PasoBuzon.Comunicados => "Mis comunicados",
        _ => "un paso desconocido",
    };

    // Empresas activas con Certificado.cer, Llave.key y la contraseña de la llave, sin un intento vivo y sin uno
    // de este tipo en proceso o terminado creado hoy (hora de México).
    private IQueryable<Empresa> PorRevisar()
    {
        // The day window comes from the same clock the attempts use. An attempt created late on
        // the previous Mexican day therefore does not block today's check.
        var (inicio, fin) = DiaMexicoUtc(_intentos.Ahora);
        var vivos = _intentos.Vivos(Tipo);
        // Copied to a local so the query expression holds the value itself and not a reference to
        // this service.
        var tipo = Tipo;
        // A company drops out if it lacks any of the three credential columns. It also drops out
        // if it has a live attempt, or a non-Pendiente attempt of this type created inside
        // [inicio, fin).
        return _db.Empresas
            .Where(e => e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null)
            .Where(e => !vivos.Any(i => i.EmpresaId == e.Id))
            .Where(e => !_db.IntentosPortalSat.Any(i => i.EmpresaId == e.Id && i.TipoDocumento == tipo
                                        && i.Estado != EstadoIntentoPortalSat.Pendiente
                                        && i.CreadoUtc >= inicio && i.CreadoUtc < fin));
    }

    /// <summary>
    /// Ordered by Id so callers receive the companies in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<int>> EmpresasPorRevisarAsync(CancellationToken ct)
        => await PorRevisar().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    // La misma condición en una sola empresa.
    public Task<bool> DebeRevisarseAsync(int empresaId, CancellationToken ct)
        => PorRevisar().AnyAsync(e => e.Id == empresaId, ct);

    // Los límites en UTC del día de hoy en la hora de México: sus 00:00 y las 00:00 del día siguiente.
    private static (DateTime Inicio, DateTime FinExclusivo) DiaMexicoUtc(DateTime ahoraUtc)
    {
        // Mexico's local date at midnight is converted back to UTC twice, once for today and once
        // for tomorrow. Take a zone six hours behind UTC and a clock of 02:00 UTC on day D+1: the
        // local time is 20:00 on day D, so the window runs from D 06:00 UTC up to, but not
        // including, D+1 06:00 UTC.
        var hoy = HoraMexico.DesdeUtc(ahoraUtc).Date;
        return (TimeZoneInfo.ConvertTimeToUtc(hoy, HoraMexico.Zona), TimeZoneInfo.ConvertTimeToUtc(hoy.AddDays(1), HoraMexico.Zona));
    }

    public async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        // An attempt id that loads nothing ends the call with no change and no save.
        var intento = await _intentos.CargarAsync(intentoId, ct);
        if (intento is null) return;
        var empresa = intento.Empresa;

        // The attempt is marked in process before the portal is contacted.
        await _intentos.MarcarEnProcesoAsync(intento, ct);

        // The six-month window is counted on the Mexican calendar date. DateOnly.AddMonths clamps
        // to the end of a shorter month, so a 31st can map to the 28th, 29th or 30th.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
        var desde = hoy.AddMonths(-6);

        // Los PDF ya guardados de cada folio van en la consulta, así el cliente no vuelve a pedirlos.
        var yaGuardados = await _db.NotificacionesBuzon.AsNoTracking()
            .Where(n => n.EmpresaId == empresa.Id)
            .Select(n => new { n.Folio, Aviso = n.ArchivoAvisoId != null, Acto = n.ArchivoActoId != null, Acuse = n.ArchivoAcuseId != null })
            .ToListAsync(ct);
        // Folio maps to a flag set of the stored PDFs; a row with aviso and acuse gives
        // Aviso|Acuse. ToDictionary expects one row per folio per company and throws on a
        // duplicate.
        var guardados = yaGuardados.ToDictionary(n => n.Folio,
            n => (DocumentosBuzon)((n.Aviso ? DocumentosBuzon.Aviso : 0) | (n.Acto ? DocumentosBuzon.Acto : 0) | (n.Acuse ? DocumentosBuzon.Acuse : 0)));
        // True only when the company has no stored notifications. GuardarAsync receives it as
        // esPrimera, so a first load only marks recent notifications as pending.
        var hayAvisos = yaGuardados.Count == 0;

        var solicitud = new ConsultaBuzon(desde, guardados);
        // The first delegate runs the mailbox client with the credentials the helper provides. The
        // second builds a failed ResultadoBuzon from a step and a message, which the helper uses
        // for failures it reports itself.
        var resultado = await _intentos.DescargarConEfirmaAsync(
            intento, LimiteIntento,
            (credenciales, token) => _cliente.RevisarAsync(credenciales, empresa.Rfc, solicitud, token),
            (paso, mensaje) => ResultadoBuzon.Fallo(paso, mensaje, null), ct);

        // A single timestamp is used for every row GuardarAsync creates and for
        // RegistrarResultado, so all of them match.
        var ahora = _intentos.Ahora;
        string descripcion;
        if (!resultado.Exito)
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            // A failure that reports no step is stored as step 0.
            intento.PasoFallido = resultado.PasoFallido ?? 0;
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(resultado.Mensaje);
            descripcion = ServicioIntentosPortalSat.ConCierre($"Buzón Tributario falló en el paso {intento.PasoFallido}: {intento.Mensaje}", resultado.CierreSesion);
        }
        else
        {
            // Runs with CancellationToken.None, so a cancellation after the download does not
            // throw away what the portal already returned.
            var guardado = await GuardarAsync(empresa.Id, resultado, guardados, desde, hoy, hayAvisos, ahora, CancellationToken.None);
            var avisos = new List<string>();
            // Warnings are joined in this order: portal failures of each section, the save
            // failure, missing PDFs with their reasons, then GuardarAsync's own warnings.
            if (!string.IsNullOrWhiteSpace(resultado.FalloNotificaciones)) avisos.Add($"notificaciones: {resultado.FalloNotificaciones.Trim()}");
            if (!string.IsNullOrWhiteSpace(resultado.FalloComunicados)) avisos.Add($"comunicados: {resultado.FalloComunicados.Trim()}");
            if (guardado.Fallo is not null) avisos.Add(guardado.Fallo);
            if (guardado.PdfsFaltantes > 0) avisos.Add($"sin PDF de {guardado.PdfsFaltantes} documento(s)" + (guardado.MotivosPdf is null ? "" : $" ({guardado.MotivosPdf})"));
            avisos.AddRange(guardado.Avisos);
            // Null when there are no warnings, so a successful attempt with nothing to report
            // stores a null message.
            var avisoTexto = avisos.Count == 0 ? null : string.Join("; ", avisos);
            var resumen = $"Buzón Tributario: {guardado.NotificacionesNuevas} notificaciones nuevas, {guardado.PorAbrir} por abrir, " +
                          $"{guardado.SolicitudesNuevas} solicitudes de cancelación nuevas, {guardado.ComunicadosNuevos} comunicados nuevos";

            // A failed save overrides everything else. Its message is the full warning text, which
            // already contains guardado.Fallo.
            if (guardado.Fallo is not null)
            {
                intento.Estado = EstadoIntentoPortalSat.Fallido;
                intento.PasoFallido = 5;
                intento.Mensaje = ServicioIntentosPortalSat.Recortar(avisoTexto);
                descripcion = ServicioIntentosPortalSat.ConCierre($"Buzón Tributario falló en el paso 5: {intento.Mensaje}", resultado.CierreSesion);
            }
            else if (resultado.PidioFirmarEn is { } paso)
            {
                var texto = PrefijoPidioFirmar + NombrePaso(paso) + (avisoTexto is null ? "" : "; " + avisoTexto);
                intento.Estado = EstadoIntentoPortalSat.Exitoso;
                intento.PasoFallido = null;
                intento.Mensaje = ServicioIntentosPortalSat.Recortar(texto);
                descripcion = ServicioIntentosPortalSat.ConCierre(resumen + ". " + intento.Mensaje, resultado.CierreSesion);
            }
            else if (guardado.AlgoLeido)
            {
                intento.Estado = EstadoIntentoPortalSat.Exitoso;
                intento.PasoFallido = null;
                intento.Mensaje = ServicioIntentosPortalSat.Recortar(avisoTexto);
                descripcion = ServicioIntentosPortalSat.ConCierre(avisoTexto is null ? resumen : $"{resumen}. Aviso: {avisoTexto}", resultado.CierreSesion);
            }
            else
            {
                // Nothing was applied, for example because notifications had undated rows and the
                // other two sections were absent, so the attempt fails on step 5.
                intento.Estado = EstadoIntentoPortalSat.Fallido;
                intento.PasoFallido = 5;
                intento.Mensaje = ServicioIntentosPortalSat.Recortar(avisoTexto ?? "No se pudo leer nada del Buzón Tributario.");
                descripcion = ServicioIntentosPortalSat.ConCierre($"Buzón Tributario falló en el paso 5: {intento.Mensaje}", resultado.CierreSesion);
            }
        }

        // GuardarAsync has already saved or detached its own rows, so this save carries the
        // attempt's final state.
        _intentos.RegistrarResultado(intento, ahora, intento.Estado == EstadoIntentoPortalSat.Exitoso, descripcion);
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Rejects null, blank and over-long folios. A valid folio always has at least one non-space
    /// character.
    /// </summary>
    private static bool FolioValido(string folio) => !string.IsNullOrWhiteSpace(folio) && folio.Length <= MaxFolio;

    // Los PDF de un folio que pasaron la validación, con las fechas leídas de su cadena original.
    internal sealed record PdfsValidados(byte[]? Aviso, DateOnly? FechaAviso, byte[]? Acto, byte[]? Acuse, DateOnly? FechaSurteEfectos, int Descartados);

    // Descarta los PDF cuyo texto no corresponde al folio del renglón y cuenta cuántos se descartaron.
    internal static PdfsValidados ValidarPdfs(PdfsBuzon pdfs, string folio, IEnumerable<string>? otrosFolios = null)
    {
        byte[]? aviso = null, acto = null, acuse = null;
        DateOnly? fechaAviso = null, fechaSurteEfectos = null;
        var descartados = 0;
        if (pdfs.Aviso is not null)
        {
            var datos = LectorCadenaOriginalBuzon.LeerAviso(TextoPdfBuzon.Extraer(pdfs.Aviso));
            if (datos is not null && MismoFolio(datos.Folio, folio)) { aviso = pdfs.Aviso; fechaAviso = DateOnly.FromDateTime(datos.FechaHoraAviso); }
            else descartados++;
        }
        if (pdfs.Acto is not null)
        {
            if (ActoEsDe(TextoPdfBuzon.Extraer(pdfs.Acto), folio, otrosFolios)) acto = pdfs.Acto;
            else descartados++;
        }
        if (pdfs.Acuse is not null)
        {
            var datos = LectorCadenaOriginalBuzon.LeerAcuse(TextoPdfBuzon.Extraer(pdfs.Acuse));
            if (datos is not null && MismoFolio(datos.Folio, folio)) { acuse = pdfs.Acuse; fechaSurteEfectos = DateOnly.FromDateTime(datos.FechaHoraSurteEfectos); }
            else descartados++;
        }
        return new PdfsValidados(aviso, fechaAviso, acto, acuse, fechaSurteEfectos, descartados);
    }

    // El texto del PDF se compara sin espacios ni saltos de línea.
    private static string Compacto(string texto) => Regex.Replace(texto, @"\s+", "");

    /// <summary>
    /// Only outer spaces are trimmed and case is ignored, so " ab1 " matches "AB1" but "A B1" does
    /// not.
    /// </summary>
    private static bool MismoFolio(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // El acto es del folio si su texto está vacío o nombra el folio; es ajeno si nombra otro de los folios conocidos
    // y no el suyo; si no nombra ninguno se acepta.
    internal static bool ActoEsDe(string texto, string folio, IEnumerable<string>? otrosFolios)
    {
        var t = Compacto(texto);
        if (t.Length == 0) return true;
        if (t.Contains(Compacto(folio), StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var otro in otrosFolios ?? [])
        {
            var o = Compacto(otro);
            // Blank entries and entries equal to the own folio are skipped, so the own folio in
            // the list can never reject its own acto.
            if (o.Length > 0 && !MismoFolio(otro, folio) && t.Contains(o, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Applies each section only when the portal returned it and tracks every change in the
    /// context. Everything is written in one SaveChangesAsync. The result carries counts, warnings,
    /// whether anything was applied, and a failure text when the save fails.
    /// </summary>
    private async Task<Guardado> GuardarAsync(int empresaId, ResultadoBuzon r,
        IReadOnlyDictionary<string, DocumentosBuzon> yaGuardados, DateOnly desde, DateOnly hoy, bool esPrimera, DateTime ahora, CancellationToken ct)
    {
        var nuevasNotificaciones = 0;
        var solicitudesNuevas = 0;
        var comunicadosNuevos = 0;
        var pdfsFaltantes = 0;
        var porAbrir = 0;
        var avisos = new List<string>();
        var motivos = new List<string>();
        // The notifications section is applied only when the list exists and every row has a
        // readable date.
        var aplicarPendientes = r.Notificados is not null;

        if (r.Notificados is not null)
        {
            // One undated row discards the whole notifications reading, not just that row.
            var sinFecha = r.Notificados.Count(n => n.Fecha is null);
            if (sinFecha > 0) { aplicarPendientes = false; avisos.Add($"{sinFecha} renglones de Notificados sin fecha legible; no se guardó esa lectura"); }
        }
        if (r.Notificados is not null && aplicarPendientes)
        {
            // Only rows inside the window are counted, so old rows with a bad folio raise no
            // warning.
            var fueraDeRango = r.Notificados.Count(n => n.Fecha is { } f && f >= desde && !FolioValido(n.Folio));
            if (fueraDeRango > 0) avisos.Add($"{fueraDeRango} notificación(es) con folio vacío o de más de {MaxFolio} caracteres no se guardaron");
            // Keeps rows dated on or after desde with a valid folio, taking the first row for each
            // folio.
            var renglones = r.Notificados
                .Where(n => n.Fecha is { } f && f >= desde && FolioValido(n.Folio))
                .GroupBy(n => n.Folio)
                .Select(g => g.First())
                .ToList();
            // When the client returns several PDF sets for a folio, the first one wins.
            var pdfs = r.Pdfs.GroupBy(p => p.Folio).ToDictionary(g => g.Key, g => g.First());
            var contaminados = 0;
            // Folios read in this run, including those outside the window, together with the
            // stored ones. They are the candidates that can show a PDF belongs to another folio.
            var folios = r.Notificados.Select(n => n.Folio).Concat(yaGuardados.Keys).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
            var validados = new Dictionary<string, PdfsValidados>();
            foreach (var n in renglones)
            {
                // Rows without a PDF set get no validated entry and add nothing to the missing-PDF
                // count.
                if (!pdfs.TryGetValue(n.Folio, out var crudos)) continue;
                var validado = ValidarPdfs(crudos, n.Folio, folios);
                validados[n.Folio] = validado;
                contaminados += validado.Descartados;
            }
            if (contaminados > 0) avisos.Add($"{contaminados} PDF no correspondían a su folio y se descartaron");
            // Only stored folios that would gain a PDF they lack are loaded as tracked rows. Other
            // stored folios are left untouched.
            var aCompletar = renglones.Where(n => yaGuardados.TryGetValue(n.Folio, out var s) && validados.TryGetValue(n.Folio, out var v)
                && ((v.Aviso is not null && !s.HasFlag(DocumentosBuzon.Aviso))
                || (v.Acto is not null && !s.HasFlag(DocumentosBuzon.Acto))
                || (v.Acuse is not null && !s.HasFlag(DocumentosBuzon.Acuse)))).Select(n => n.Folio).ToList();
            // An empty list skips the query.
            var actuales = aCompletar.Count == 0
                ? new Dictionary<string, NotificacionBuzon>()
                : (await _db.NotificacionesBuzon
                    .Where(n => n.EmpresaId == empresaId && aCompletar.Contains(n.Folio))
                    .ToListAsync(ct))
                    .ToDictionary(n => n.Folio);

            foreach (var n in renglones)
            {
                validados.TryGetValue(n.Folio, out var validado);
                // A folio that is not stored yet starts with no flags.
                var s = yaGuardados.TryGetValue(n.Folio, out var g) ? g : 0;
                if (validado is not null)
                {
                    // Counts PDF slots still empty after this read. A new folio whose only valid
                    // PDF is the aviso adds 2.
                    pdfsFaltantes += (validado.Aviso is null && !s.HasFlag(DocumentosBuzon.Aviso) ? 1 : 0)
                                     + (validado.Acto is null && !s.HasFlag(DocumentosBuzon.Acto) ? 1 : 0)
                                     + (validado.Acuse is null && !s.HasFlag(DocumentosBuzon.Acuse) ? 1 : 0);
                    if (pdfs.TryGetValue(n.Folio, out var crudos))
                    {
                        if (validado.Aviso is null && !s.HasFlag(DocumentosBuzon.Aviso) && crudos.MotivoAviso is { } razonAviso) motivos.Add($"Aviso: {razonAviso}");
                        if (validado.Acto is null && !s.HasFlag(DocumentosBuzon.Acto) && crudos.MotivoActo is { } razonActo) motivos.Add($"Acto: {razonActo}");
                        if (validado.Acuse is null && !s.HasFlag(DocumentosBuzon.Acuse) && crudos.MotivoAcuse is { } razonAcuse) motivos.Add($"Acuse: {razonAcuse}");
                    }
                }

                NotificacionBuzon? fila;
                // A stored folio that is not in aCompletar finds no row here and stays null, so
                // nothing is changed on it.
                if (yaGuardados.ContainsKey(n.Folio))
                    actuales.TryGetValue(n.Folio, out fila);
                else
                {
                    // On the first load only notifications from the last 30 days create a pending
                    // item. After that every new notification does, so on a first load one dated
                    // 45 days back gets false.
                    fila = new NotificacionBuzon
                    {
                        EmpresaId = empresaId, Folio = n.Folio, Autoridad = Cortar(n.Autoridad, 200), Acto = Cortar(n.Acto, MaxAsunto),
                        FechaNotificacion = n.Fecha!.Value,
                        GeneraPendiente = !esPrimera || n.Fecha.Value >= hoy.AddDays(-30), DescargadaUtc = ahora,
                    };
                    _db.NotificacionesBuzon.Add(fila);
                    nuevasNotificaciones++;
                }

                // A PDF goes into its PorGuardar slot only when the row has neither a stored file
                // nor a queued one. Aviso and acuse bring their dates with them.
                if (fila is not null && validado is not null)
                {
                    if (fila.PdfAvisoPorGuardar is null && fila.ArchivoAvisoId is null && validado.Aviso is not null)
                    { fila.PdfAvisoPorGuardar = validado.Aviso; fila.FechaAviso = validado.FechaAviso; }
                    if (fila.PdfActoPorGuardar is null && fila.ArchivoActoId is null)
                        fila.PdfActoPorGuardar = validado.Acto;
                    if (fila.PdfAcusePorGuardar is null && fila.ArchivoAcuseId is null && validado.Acuse is not null)
                    { fila.PdfAcusePorGuardar = validado.Acuse; fila.FechaSurteEfectos = validado.FechaSurteEfectos; }
                }
            }
        }

        // A null total leaves the stored notifications to open as they are.
        if (r.PendientesSat is { } totalPorAbrir)
        {
            // Con el total del SAT se reemplazan las notificaciones por abrir guardadas de la empresa; un total de
            // cero las borra todas.
            var pendientes = await _db.NotificacionesPorAbrirBuzon
                .Where(n => n.EmpresaId == empresaId).ToListAsync(ct);
            if (totalPorAbrir == 0)
            {
                _db.NotificacionesPorAbrirBuzon.RemoveRange(pendientes);
            }
            else
            {
                // Readable rows are those with a valid folio, deduplicated by folio. Rows with a
                // bad folio are only counted.
                var renglonesPA = (r.PorAbrir ?? []).Where(x => FolioValido(x.Folio)).GroupBy(x => x.Folio)
                    .Select(g => g.First()).ToList();
                var fueraDeRangoPA = (r.PorAbrir ?? []).Count(x => !FolioValido(x.Folio));
                if (fueraDeRangoPA > 0) avisos.Add($"{fueraDeRangoPA} notificación(es) por abrir con folio vacío o de más de {MaxFolio} caracteres no se guardaron");

                if (renglonesPA.Count > 0)
                {
                    // A re-read folio keeps the earliest VistaUltimaVezUtc stored for it. A new
                    // folio gets ahora.
                    var vistasPorFolio = pendientes.GroupBy(a => a.Folio)
                        .ToDictionary(g => g.Key, g => g.Min(a => a.VistaUltimaVezUtc));
                    // Stored rows are replaced only when at least one readable row exists.
                    _db.NotificacionesPorAbrirBuzon.RemoveRange(pendientes);
                    foreach (var n in renglonesPA)
                        _db.NotificacionesPorAbrirBuzon.Add(new NotificacionPorAbrirBuzon
                        {
                            EmpresaId = empresaId, Folio = n.Folio, Autoridad = Cortar(n.Autoridad, 200), Acto = Cortar(n.Acto, MaxAsunto),
                            FechaAviso = n.Fecha,
                            VistaUltimaVezUtc = vistasPorFolio.TryGetValue(n.Folio, out var vista) ? vista : ahora,
                        });
                    porAbrir = renglonesPA.Count;
                }
                else if (pendientes.Count > 0)
                {
                    // Sin renglones legibles se conservan las filas; en las que no tienen folio se anota el total del SAT.
                    foreach (var a in pendientes.Where(a => a.Folio == "")) a.Acto = $"{totalPorAbrir} notificación(es) por abrir";
                    porAbrir = pendientes.Count;
                }
                else
                {
                    // A nonzero total with no rows at all stores one placeholder with an empty
                    // folio that carries the total, and it counts as 1.
                    _db.NotificacionesPorAbrirBuzon.Add(new NotificacionPorAbrirBuzon
                    { EmpresaId = empresaId, Folio = "", Autoridad = "", Acto = $"{totalPorAbrir} notificación(es) por abrir", FechaAviso = null, VistaUltimaVezUtc = ahora });
                    porAbrir = 1;
                }
            }
        }

        if (r.HtmlComunicados is not null)
        {
            // Holds the stored (IdComunicado, Uuid) pairs. Add returning false skips pairs already
            // stored and pairs repeated in this same reading.
            var vistos = (await _db.SolicitudesCancelacionBuzon.AsNoTracking()
                .Where(s => s.EmpresaId == empresaId).Select(s => new { s.IdComunicado, s.Uuid }).ToListAsync(ct))
                .Select(s => (s.IdComunicado, s.Uuid)).ToHashSet();
            var sinFolio = 0;
            foreach (var s in LectorComunicadosSat.Leer(r.HtmlComunicados))
            {
                foreach (var uuid in s.Uuids)
                {
                    // The check runs once per UUID, so one request with an unreadable id and three
                    // UUIDs adds 3 to sinFolio.
                    if (string.IsNullOrWhiteSpace(s.IdComunicado) || s.IdComunicado.Length > MaxIdComunicado || uuid.Length > MaxUuid) { sinFolio++; continue; }
                    if (!vistos.Add((s.IdComunicado, uuid))) continue;
                    // Vencimiento is three business days after the request date, as counted by
                    // DiasHabiles.Sumar.
                    _db.SolicitudesCancelacionBuzon.Add(new SolicitudCancelacionBuzon
                    {
                        EmpresaId = empresaId, IdComunicado = s.IdComunicado, Uuid = uuid,
                        FechaSolicitud = s.FechaSolicitud, Vencimiento = DiasHabiles.Sumar(DateOnly.FromDateTime(s.FechaSolicitud), 3),
                        DetectadaUtc = ahora,
                    });
                    solicitudesNuevas++;
                }
            }
            if (sinFolio > 0) avisos.Add($"{sinFolio} solicitud(es) de cancelación con identificador ilegible no se guardaron");
        }

        if (r.HtmlComunicados is not null)
        {
            // The same HTML is read again, this time for every communication together with the
            // reader's count of unreadable ones.
            var leidos = LectorComunicadosSat.LeerTodos(r.HtmlComunicados);
            var desdeComunicados = desde.ToDateTime(TimeOnly.MinValue);
            // Stored communications are loaded tracked, so the changes made below to existing ones
            // are saved.
            var existentes = await _db.ComunicadosBuzon.Where(x => x.EmpresaId == empresaId)
                .ToDictionaryAsync(x => x.IdComunicado, ct);
            // La primera vez que se guardan comunicados de la empresa solo los de los últimos 30 días generan
            // pendiente; después, todos los nuevos.
            var sinComunicados = existentes.Count == 0;
            var inicioVentana = hoy.AddDays(-30).ToDateTime(TimeOnly.MinValue);
            var ilegibles = leidos.Ilegibles;
            // Communications older than desde are ignored, and only the first of each id is used.
            foreach (var x in leidos.Comunicados.Where(x => x.Fecha >= desdeComunicados).GroupBy(x => x.IdComunicado).Select(g => g.First()))
            {
                // Over-long ids are added to the reader's count of unreadable communications.
                if (x.IdComunicado.Length > MaxIdComunicado) { ilegibles++; continue; }
                if (existentes.TryGetValue(x.IdComunicado, out var fila))
                {
                    // LeidoEnSat is always overwritten, while Asunto and Cuerpo are assigned only
                    // when they differ.
                    fila.LeidoEnSat = x.LeidoEnSat;
                    var asunto = Cortar(x.Asunto, MaxAsunto);
                    if (fila.Asunto != asunto) fila.Asunto = asunto;
                    if (fila.Cuerpo != x.Cuerpo) fila.Cuerpo = x.Cuerpo;
                }
                else
                {
                    _db.ComunicadosBuzon.Add(new ComunicadoBuzon
                    {
                        EmpresaId = empresaId, IdComunicado = x.IdComunicado, Tipo = Cortar(x.Tipo, MaxTipo),
                        Asunto = Cortar(x.Asunto, MaxAsunto), Cuerpo = x.Cuerpo, Fecha = x.Fecha,
                        LeidoEnSat = x.LeidoEnSat, GeneraPendiente = !sinComunicados || x.Fecha >= inicioVentana, DetectadoUtc = ahora,
                    });
                    comunicadosNuevos++;
                }
            }
            if (ilegibles > 0) avisos.Add($"{ilegibles} comunicado(s) ilegible(s) no se guardaron");
        }

        // True when any section was applied, even if it brought no new rows.
        var todo = aplicarPendientes || r.PendientesSat is not null || r.HtmlComunicados is not null;
        // All four sections are saved together, so a failure in one discards the others too.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex)
        {
            // Every tracked row of the four types is detached so the attempt's own later save does
            // not try them again. Other tracked entities, such as the attempt, stay attached.
            foreach (var entrada in _db.ChangeTracker.Entries().ToList())
                if (entrada.Entity is NotificacionBuzon or NotificacionPorAbrirBuzon or SolicitudCancelacionBuzon or ComunicadoBuzon)
                    entrada.State = EntityState.Detached;
            // A unique-index violation is only reported through Fallo. Any other error is also
            // written to the event log.
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                var log = new LogEvento
                {
                    TimestampUtc = ahora, EmpresaId = empresaId, Tipo = TipoEvento.PortalSat, Exito = false,
                    Mensaje = ErroresBase.Recortar("Buzón tributario: no se pudo guardar lo leído. " + ErroresBase.Detalle(ex), 4000),
                };
                // A failing log save is detached so it cannot block the attempt's save.
                // Cancellation still propagates.
                try
                {
                    _db.Logs.Add(log);
                    await _db.SaveChangesAsync(ct);
                }
                catch (Exception exLog) when (exLog is not OperationCanceledException)
                {
                    _db.Entry(log).State = EntityState.Detached;
                }
            }
            // All counts are zero and AlgoLeido is false. The message keeps only the first line of
            // the inner exception's message, or of the exception's own message when there is no
            // inner one.
            return new Guardado(0, 0, 0, 0, 0, null, false, "no se pudo guardar lo leído (" + (ex.InnerException?.Message ?? ex.Message).Split('\n')[0].Trim() + ")", []);
        }
        // Repeated reasons appear once.
        var motivosTexto = motivos.Count == 0 ? null : string.Join("; ", motivos.Distinct());
        return new Guardado(nuevasNotificaciones, porAbrir, solicitudesNuevas, comunicadosNuevos, pdfsFaltantes, motivosTexto, todo, null, avisos);
    }

    /// <summary>
    /// AlgoLeido and Fallo decide the attempt's state in EjecutarIntentoAsync, and the other fields
    /// fill its summary and warnings.
    /// </summary>
    private sealed record Guardado(int NotificacionesNuevas, int PorAbrir, int SolicitudesNuevas, int ComunicadosNuevos, int PdfsFaltantes, string? MotivosPdf, bool AlgoLeido, string? Fallo, IReadOnlyList<string> Avisos);

    // Recorta el texto a la longitud de su columna.
    private static string Cortar(string texto, int max) => texto.Length <= max ? texto : texto[..max];
}
