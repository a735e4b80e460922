/*
 * Shared base for the services that download the monthly compliance opinion for one institution.
 * It decides which companies still need an attempt this month and records a downloaded PDF as an
 * OpinionCumplimiento row keyed by company, institution, month and sense. It also builds the month
 * status shown for each company. Subclasses supply Tipo, Institucion and EjecutarIntentoAsync.
 * Every month calculation uses Intentos.Ahora as its clock. GuardarOpinionAsync and MarcarFallido
 * only change tracked entities and never call SaveChanges, so the caller must save.
 */
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Lo que comparten las descargas de la Opinión del Cumplimiento (IMSS y SAT): la cola de intentos
/// sobre <see cref="OpinionCumplimiento"/>, el reloj del mes y el guardado del PDF.
///
/// Cada instituto declara su tipo de documento, su institución y qué hace <see cref="EjecutarIntentoAsync"/>.
/// </summary>
public abstract class ServicioOpinionesBase : IDocumentoPortalSat
{
    /// <summary>Cuánto puede durar un intento.</summary>
    protected static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(6);

    protected readonly AppDbContext Db;
    protected readonly ServicioIntentosPortalSat Intentos;
    protected readonly DocumentosAlmacen Documentos;

    protected ServicioOpinionesBase(AppDbContext db, ServicioIntentosPortalSat intentos, DocumentosAlmacen? documentos = null)
    {
        Db = db;
        Intentos = intentos;
        // Without an explicit store, DocumentosAlmacen.SinAlmacen(db) is used, so Documentos is
        // never null.
        Documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    public abstract TipoDocumentoPortalSat Tipo { get; }
    public abstract InstitucionOpinion Institucion { get; }

    public abstract Task EjecutarIntentoAsync(int intentoId, CancellationToken ct);

    /// <summary>La hora con la que se razona "este mes"/"día del mes", la del servicio de intentos.</summary>
    protected DateTime Ahora => Intentos.Ahora;

    /// <summary>
    /// Las empresas con la opinión por (re)intentar en este mes.
    /// </summary>
    public virtual async Task<IReadOnlyList<int>> EmpresasPorIntentarAsync(CancellationToken ct)
        => await PorIntentar().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    /// <summary>
    /// Applies the same filter as EmpresasPorIntentarAsync to one company, so an inactive or
    /// unknown id gives false.
    /// </summary>
    public virtual Task<bool> DebeIntentarseAsync(int empresaId, CancellationToken ct)
        => PorIntentar().AnyAsync(e => e.Id == empresaId, ct);

    /// <summary>
    /// Empresas activas con eFirma completa, sin documento del mes en curso para este instituto
    /// y sin un intento vivo.
    /// </summary>
    protected virtual IQueryable<Empresa> PorIntentar()
    {
        // The month key, institution and live-attempt query are read once into locals, so the
        // query works with fixed values.
        var mes = HoraMexico.ClaveMes(Ahora);
        var institucion = Institucion;
        var vivos = Intentos.Vivos(Tipo);

        // A company needs all three eFirma pieces. It drops out only for a Positiva opinion of
        // this month with an archived file, so a Negativa opinion, or a Positiva one with a null
        // ArchivoId, leaves it eligible for another attempt.
        return Db.Empresas
            .Where(e => e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null)
            .Where(e => !Db.OpinionesCumplimiento.Any(o => o.EmpresaId == e.Id
                                                           && o.Institucion == institucion
                                                           && o.Mes == mes
                                                           && o.Sentido == SentidoOpinion.Positiva
                                                           && o.ArchivoId != null))
            .Where(e => !vivos.Any(i => i.EmpresaId == e.Id));
    }

    /// <summary>
    /// El fallo que pide "cerrar el mes" en vez de reintentar. Por defecto no hay ninguno.
    /// </summary>
    protected virtual bool SinMasIntentosEsteMes(string? mensajeUltimoFallido) => false;

    /// <summary>
    /// The opinion's month comes from the ahora argument, not from when the attempt was created.
    /// The attempt is marked Exitoso and its failure step and message are cleared.
    /// </summary>
    protected async Task<OpinionCumplimiento> GuardarOpinionAsync(
        IntentoPortalSat intento,
        byte[] pdf,
        SentidoOpinion sentido,
        string estatus,
        string valor,
        string? folio,
        DateTime ahora,
        CancellationToken ct)
    {
        var opinion = await RegistrarOpinionAsync(Db, intento.EmpresaId, Institucion, sentido,
            estatus, valor, folio, ahora, intento.Origen, pdf, ct);

        intento.OpinionCumplimiento = opinion;
        intento.Estado = EstadoIntentoPortalSat.Exitoso;
        intento.PasoFallido = null;
        intento.Mensaje = null;
        return opinion;
    }

    /// <summary>
    /// Upserts by company, institution, month and sense. A second download with the same sense in
    /// the same month overwrites the existing row, while a different sense creates another row. The
    /// PDF bytes are only placed in PdfPorGuardar here, and persisting them is left to the caller.
    /// </summary>
    public static async Task<OpinionCumplimiento> RegistrarOpinionAsync(
        AppDbContext db,
        int empresaId,
        InstitucionOpinion institucion,
        SentidoOpinion sentido,
        string estatus,
        string valor,
        string? folio,
        DateTime fechaUtc,
        OrigenLote origen,
        byte[] pdf,
        CancellationToken ct)
    {
        var mes = HoraMexico.ClaveMes(fechaUtc);
        var opinion = await db.OpinionesCumplimiento.FirstOrDefaultAsync(o =>
            o.EmpresaId == empresaId &&
            o.Institucion == institucion &&
            o.Mes == mes &&
            o.Sentido == sentido,
            ct);

        if (opinion is null)
        {
            opinion = new OpinionCumplimiento
            {
                EmpresaId = empresaId,
                Institucion = institucion,
                Mes = mes,
                Sentido = sentido
            };
            db.OpinionesCumplimiento.Add(opinion);
        }

        opinion.PdfPorGuardar = pdf;
        opinion.TamanoBytes = pdf.Length;
        // Values are cut to the column sizes, so a 12-character estatus keeps only its first 10
        // characters. A null folio stays null.
        opinion.EstatusSat = Cortar(estatus, 10);
        opinion.ValorSat = Cortar(valor, 100);
        opinion.Folio = folio is null ? null : Cortar(folio, 50);
        opinion.DescargadaUtc = fechaUtc;
        opinion.Origen = origen;
        return opinion;
    }

    protected static void MarcarFallido(IntentoPortalSat intento, int? paso, string mensaje)
    {
        intento.Estado = EstadoIntentoPortalSat.Fallido;
        // A missing step number is stored as 0.
        intento.PasoFallido = paso ?? 0;
        intento.Mensaje = ServicioIntentosPortalSat.Recortar(mensaje);
    }

    /// <summary>Estado del mes en la pestaña, empresa por empresa: el intento vivo, la opinión del mes y el último fallo del mes.</summary>
    public async Task<IReadOnlyList<EstadoOpinionEmpresa>> EstadosAsync(
        IReadOnlyCollection<int>? soloEmpresas,
        CancellationToken ct)
    {
        // Every date value comes from one reading of Ahora, so the month range, day and month key
        // stay consistent with each other.
        var ahora = Ahora;
        var (inicio, fin) = HoraMexico.MesEnCursoUtc(ahora);
        var mesActual = HoraMexico.ClaveMes(ahora);
        var dia = HoraMexico.DesdeUtc(ahora).Day;
        var ultimoDia = HoraMexico.UltimoDiaDelMes(ahora);
        var institucion = Institucion;
        var tipo = Tipo;

        var empresas = await Db.Empresas
            .Where(e => e.Activa && (soloEmpresas == null || soloEmpresas.Contains(e.Id)))
            .OrderBy(e => e.RazonSocial)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);

        // Loads opinions of this institution for all companies, newest download first with ties
        // broken by Id. As a result, delMes[0] is the latest download of the current month.
        var opiniones = await Db.OpinionesCumplimiento
            .Where(o => o.Institucion == institucion)
            .OrderByDescending(o => o.DescargadaUtc).ThenByDescending(o => o.Id)
            .Select(o => new { o.EmpresaId, o.Mes, Fila = new OpinionListada(o.Id, o.Sentido, o.ValorSat, o.Folio, o.DescargadaUtc, o.Origen, o.TamanoBytes, null) })
            .ToListAsync(ct);

        // Opinion ids mapped to who requested them; used below to fill PedidoPor in the history.
        var pedidos = await Intentos.PedidosClaudeAsync(tipo, ct);

        var vivos = await Intentos.Vivos(tipo)
            .Select(i => new { i.EmpresaId, i.Estado, i.Origen, i.SolicitadoPorUsuarioId })
            .ToListAsync(ct);

        // Only attempts created within the current month [inicio, fin) are loaded. They are sorted
        // oldest first, so LastOrDefault gives the most recent one.
        var intentos = await Db.IntentosPortalSat
            .Where(i => i.TipoDocumento == tipo && i.CreadoUtc >= inicio && i.CreadoUtc < fin)
            .OrderBy(i => i.CreadoUtc).ThenBy(i => i.Id)
            .Select(i => new { i.EmpresaId, i.Estado, i.PasoFallido, i.Mensaje, i.Origen, i.SolicitadoPorUsuarioId })
            .ToListAsync(ct);

        // Requester names are gathered from live attempts and this month's attempts. OfType<int>
        // drops null user ids.
        var nombresSolicitantes = await Intentos.NombresUsuariosAsync(
            vivos.Select(v => v.SolicitadoPorUsuarioId)
                .Concat(intentos.Select(i => i.SolicitadoPorUsuarioId))
                .OfType<int>(), ct);

        var resultado = new List<EstadoOpinionEmpresa>();
        foreach (var e in empresas)
        {
            var misOp = opiniones.Where(o => o.EmpresaId == e.Id).ToList();
            var delMes = misOp.Where(o => o.Mes == mesActual).Select(o => o.Fila).ToList();
            var mios = intentos.Where(i => i.EmpresaId == e.Id).ToList();
            var ultimo = mios.LastOrDefault();
            var ultimoFallido = mios.LastOrDefault(i => i.Estado == EstadoIntentoPortalSat.Fallido);

            EstadoMesOpinion estado;
            // Precedence is: a queued attempt, then one in process, then the latest opinion of the
            // month, then the last attempt if it failed, otherwise Pendiente.
            if (vivos.Any(v => v.EmpresaId == e.Id && v.Estado == EstadoIntentoPortalSat.Pendiente))
                estado = EstadoMesOpinion.EnCola;
            else if (vivos.Any(v => v.EmpresaId == e.Id && v.Estado == EstadoIntentoPortalSat.EnProceso))
                estado = EstadoMesOpinion.EnProceso;
            else if (delMes.Count > 0)
                estado = delMes[0].Sentido switch
                {
                    SentidoOpinion.Positiva => EstadoMesOpinion.Positiva,
                    SentidoOpinion.Negativa => EstadoMesOpinion.Negativa,
                    _ => EstadoMesOpinion.Otra
                };
            else if (ultimo?.Estado == EstadoIntentoPortalSat.Fallido)
                estado = SinMasIntentosEsteMes(ultimo.Mensaje) ? EstadoMesOpinion.FallidaSinIntentos
                       : dia >= 26 && dia < ultimoDia ? EstadoMesOpinion.FallidaReintentaManana
                       : dia == ultimoDia ? EstadoMesOpinion.FallidaSinIntentos
                       : EstadoMesOpinion.Pendiente;
            else
                estado = EstadoMesOpinion.Pendiente;

            DateTime? ultimaDescarga = null;
            string? valorSat = null;
            if (delMes.Count > 0)
            {
                ultimaDescarga = delMes[0].DescargadaUtc;
                valorSat = delMes[0].ValorSat;
            }

            // Failure details are shown only when there is no opinion this month and the last
            // attempt, if any, did not succeed. The details come from the last failed attempt,
            // which need not be the last attempt.
            var mostrarFallo = delMes.Count == 0 && ultimo?.Estado != EstadoIntentoPortalSat.Exitoso;

            // History is grouped by month key, newest month first. Each row gets PedidoPor from
            // pedidos by opinion id, or null when the id is absent.
            var meses = misOp
                .GroupBy(o => o.Mes)
                .OrderByDescending(g => g.Key)
                .Select(g => new MesOpiniones(g.Key, g.Select(o => o.Fila with { PedidoPor = pedidos.GetValueOrDefault(o.Fila.Id) }).ToList()))
                .ToList();

            // When a company has both a queued and an in-process attempt, the in-process one is
            // preferred.
            var vivo = vivos.Where(v => v.EmpresaId == e.Id)
                .OrderBy(v => v.Estado == EstadoIntentoPortalSat.EnProceso ? 0 : 1)
                .FirstOrDefault();

            // The requester comes from the live attempt, else from this month's last attempt, else
            // Manual with no user.
            var solicitante = ServicioIntentosPortalSat.SolicitanteDe(
                vivo != null ? vivo.Origen : ultimo?.Origen ?? OrigenLote.Manual,
                vivo != null ? vivo.SolicitadoPorUsuarioId : ultimo?.SolicitadoPorUsuarioId,
                nombresSolicitantes);

            resultado.Add(new EstadoOpinionEmpresa(
                e.Id, e.Rfc, e.RazonSocial, estado,
                ultimaDescarga,
                valorSat,
                mostrarFallo ? ultimoFallido?.PasoFallido : null,
                mostrarFallo ? ultimoFallido?.Mensaje : null,
                meses,
                solicitante.Item1,
                solicitante.Item2));
        }

        return resultado;
    }

    /// <summary>
    /// Returns null when no opinion has that id.
    /// </summary>
    public Task<int?> EmpresaIdDeAsync(int opinionId, CancellationToken ct)
        => Db.OpinionesCumplimiento.AsNoTracking()
            .Where(x => x.Id == opinionId)
            .Select(x => (int?)x.EmpresaId)
            .FirstOrDefaultAsync(ct);

    public async Task<DescargaPdf?> ObtenerPdfAsync(int opinionId, CancellationToken ct)
    {
        var fila = await Db.OpinionesCumplimiento.AsNoTracking()
            .Where(x => x.Id == opinionId)
            .Select(x => new { x.Empresa.Rfc, x.Institucion, x.Mes, x.Sentido, x.ArchivoId })
            .FirstOrDefaultAsync(ct);
        if (fila is null)
            return null;

        // Any institution other than Imss gets the Opinion32D prefix.
        var prefijo = fila.Institucion == InstitucionOpinion.Imss ? "OpinionIMSS" : "Opinion32D";
        // Mes is split as year and month, so 202405 gives "2024-05" and a name like
        // OpinionIMSS_RFC_2024-05_Positiva.pdf.
        var nombre = $"{prefijo}_{fila.Rfc}_{fila.Mes / 100:0000}-{fila.Mes % 100:00}_{fila.Sentido}.pdf";
        return new DescargaPdf(nombre, await Documentos.LeerAsync(fila.ArchivoId, ct));
    }

    protected static string Cortar(string texto, int max)
    {
        // A null text is treated as empty, so the result is never null.
        texto ??= "";
        return texto.Length <= max ? texto : texto[..max];
    }
}
