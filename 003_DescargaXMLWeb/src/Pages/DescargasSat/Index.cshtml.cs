using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Retenciones;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.DescargasSat;

/// <summary>
/// Bitácora y control de las descargas por rango de fechas. Cada paso es manual y repetible,
/// con un botón por estado; cada fallo queda registrado en la fila.
/// </summary>
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly SolicitanteDescarga _solicitante;
    private readonly VerificadorDescarga _verificador;
    private readonly DescargadorPaquete _descargador;
    private readonly IBackgroundJobClient _jobs;
    private readonly SolicitanteRetenciones _solicitanteRetenciones;
    private readonly VerificadorRetenciones _verificadorRetenciones;
    private readonly DescargadorRetenciones _descargadorRetenciones;
    private readonly CargadorRetencionesAdd _cargadorRetenciones;
    private AccesoEmpresas? _acceso;

    /// <summary>Filas unificadas de la bitácora: CFDI (Recibidos/Emitidos) y Retenciones e Información de Pagos (XML).</summary>
    public IList<FilaLote> Lotes { get; private set; } = new List<FilaLote>();

    /// <summary>Fila de la bitácora unificada: un lote CFDI o uno de retenciones/IP, ya narrado.</summary>
    public sealed record FilaLote(
        ServicioDescarga Servicio,
        int Id,
        Empresa? Empresa,
        OrigenLote Origen,
        DateTime FechaInicio,
        DateTime FechaFin,
        TipoSolicitud Tipo,
        string Modalidad,
        EstadoLote Estado,
        string? UltimoError,
        DateTime CreadoUtc)
    {
        /// <summary>Id de la Empresa del lote (0 si no tiene); sirve para abrir su pestaña de edición.</summary>
        public int EmpresaId => Empresa?.Id ?? 0;

        /// <summary>Etiqueta amigable de la Empresa del lote ("RFC — Nombre", S-041).</summary>
        public string EmpresaEtiqueta => EtiquetaEmpresa.Nombre(Empresa);

    }

    public IndexModel(AppDbContext db, SolicitanteDescarga solicitante, VerificadorDescarga verificador,
        DescargadorPaquete descargador, IBackgroundJobClient jobs,
        SolicitanteRetenciones? solicitanteRetenciones = null,
        VerificadorRetenciones? verificadorRetenciones = null,
        DescargadorRetenciones? descargadorRetenciones = null,
        CargadorRetencionesAdd? cargadorRetenciones = null)
    {
        _db = db;
        _solicitante = solicitante;
        _verificador = verificador;
        _descargador = descargador;
        _jobs = jobs;
        _solicitanteRetenciones = solicitanteRetenciones!;
        _verificadorRetenciones = verificadorRetenciones!;
        _descargadorRetenciones = descargadorRetenciones!;
        _cargadorRetenciones = cargadorRetenciones!;
    }

    /// <summary>
    /// The access object is built on first use and then reused for the rest of this request.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>Resuelve la Empresa de un lote CFDI y exige que la sesión tenga acceso a ella.
    /// Devuelve null si el lote no existe.</summary>
    private async Task<int?> ExigirEmpresaDelLoteAsync(int id, CancellationToken ct)
    {
        var empresaId = await _db.Lotes.AsNoTracking()
            .Where(l => l.Id == id)
            .Select(l => (int?)l.EmpresaId)
            .FirstOrDefaultAsync(ct);
        // A missing lot returns null before any access check, and the caller answers 404 in that
        // case.
        if (empresaId.HasValue)
        {
            await Acceso.ExigirAsync(empresaId.Value, ct);
        }

        return empresaId;
    }

    /// <summary>Misma resolución para un lote de retenciones/IP.</summary>
    private async Task<int?> ExigirEmpresaDeLoteRetencionesAsync(int id, CancellationToken ct)
    {
        var empresaId = await _db.LotesRetenciones.AsNoTracking()
            .Where(l => l.Id == id)
            .Select(l => (int?)l.EmpresaId)
            .FirstOrDefaultAsync(ct);
        if (empresaId.HasValue)
        {
            await Acceso.ExigirAsync(empresaId.Value, ct);
        }

        return empresaId;
    }

    /// <summary>Filtro por empresa en la URL (desde /empresas/{id}/descargas). El TIPO
    /// (recibidas/emitidas) ya no se filtra aquí: la bitácora muestra ambos y destaca el del filtro.</summary>
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    /// <summary>Filtro de empresa enviado por la URL; al ejecutar una acción se reenvía para no perder el filtro.</summary>
    [BindProperty(SupportsGet = true)]
    public int? EmpresaId { get; set; }

    /// <summary>Filtro de modalidad (XML/METADATA) enviado por la URL, para poder regresar a la misma lista al ejecutar una acción.</summary>
    [BindProperty(SupportsGet = true)]
    public ModalidadSolicitud? Modalidad { get; set; }

    /// <summary>Empresa de la que se muestran sus descargas (null = todos los grupos).</summary>
    public Empresa? EmpresaFiltrada { get; private set; }

    public string? Aviso { get; private set; }

    public async Task OnGetAsync(CancellationToken ct) => await ConsultarAsync(ct);

    /// <summary>Consulta el estado en el SAT y actualiza la fila. Empresa inexistente o fuera
    /// del alcance de la sesión → 404, sin echo de la empresa.</summary>
    public async Task<IActionResult> OnPostVerificarAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDelLoteAsync(id, ct) is null)
        {
            return NotFound();
        }
        try
        {
            var l = await _verificador.VerificarAsync(id, ct);
            TempData["Aviso"] = $"Estado actualizado: {l.Estado}.";
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "La verificación falló: " + ex.Message;
        }
        // The redirect carries the company and modalidad filters so the list looks the same after
        // the action.
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Descarga los paquetes de un lote ya verificado y lo cierra.
    /// Empresa inexistente o fuera del alcance de la sesión → 404.</summary>
    public async Task<IActionResult> OnPostDescargarAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDelLoteAsync(id, ct) is null)
        {
            return NotFound();
        }
        try
        {
            var resultado = await _descargador.DescargarAsync(id, ct);
            // Chaining is queued only after the download succeeds. A failure in the download skips
            // it and goes to the catch below.
            var encolado = await EncolarEncadenadoSiEsMetadataAsync(id, ct);
            TempData["Aviso"] = $"Descarga completada: {resultado.Nuevos} CFDI nuevos, {resultado.Duplicados} ya existían, {resultado.Rechazados} rechazados." +
                                (encolado ? " El encadenado a Folio/Cfdi quedó en cola." : string.Empty);
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "La descarga falló: " + ex.Message;
        }
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Corrige como reintento lo que quedó en error: reintenta la solicitud, la verificación o la
    /// descarga según hasta dónde llegó el lote sin empezar de cero.
    /// Empresa inexistente o fuera del alcance de la sesión → 404.</summary>
    public async Task<IActionResult> OnPostReintentarAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDelLoteAsync(id, ct) is null)
        {
            return NotFound();
        }
        // The helper has just found this id, so the lot is loaded here with tracking so its state
        // can be changed and saved.
        var lote = await _db.Lotes.FirstAsync(l => l.Id == id, ct);
        try
        {
            if (lote.Estado == EstadoLote.Error)
            {
                // The reset state decides the step below. Once SAT package ids are stored,
                // Listo sends the lot to the download branch; without them, Solicitado sends
                // it to verification. A missing request id still wins over both.
                lote.Estado = string.IsNullOrEmpty(lote.IdsPaquetesSat) ? EstadoLote.Solicitado : EstadoLote.Listo;
                // This is saved before the step runs because the step receives only the id, and it
                // should see the reset state rather than Error.
                await _db.SaveChangesAsync(ct);
            }
            var encolado = false;
            if (string.IsNullOrEmpty(lote.IdSolicitudSat))
            {
                // With no SAT request id there is nothing to verify or download, so the request is
                // sent again with the lot's original parameters.
                await _solicitante.SolicitarAsync(lote.EmpresaId, lote.FechaInicio, lote.FechaFin, lote.Tipo, ct, lote.Origen, lote.FiltroEstadoComprobante, lote.Modalidad, lote.UuidFolio);
            }
            else if (lote.Estado == EstadoLote.Listo)
            {
                await _descargador.DescargarAsync(id, ct);
                encolado = await EncolarEncadenadoSiEsMetadataAsync(id, ct);
            }
            else
            {
                await _verificador.VerificarAsync(id, ct);
            }
            TempData["Aviso"] = "Reintento ejecutado" + (encolado ? " y el encadenado a Folio/Cfdi quedó en cola." : ".");
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "El reintento falló: " + ex.Message;
        }
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Consulta el estado de una solicitud de retenciones/IP en el SAT y actualiza la fila.
    /// Empresa inexistente o fuera del alcance de la sesión → 404, sin echo de la empresa.</summary>
    public async Task<IActionResult> OnPostVerificarRetencionesAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDeLoteRetencionesAsync(id, ct) is null)
        {
            return NotFound();
        }
        try
        {
            var l = await _verificadorRetenciones.VerificarAsync(id, ct);
            TempData["Aviso"] = $"Retenciones: estado actualizado: {l.Estado}.";
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "La verificación de retenciones falló: " + ex.Message;
        }
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Descarga los paquetes de un lote de retenciones/IP ya verificado y lo lleva hasta Descargado.
    /// Empresa inexistente o fuera del alcance de la sesión → 404.</summary>
    public async Task<IActionResult> OnPostDescargarRetencionesAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDeLoteRetencionesAsync(id, ct) is null)
        {
            return NotFound();
        }
        try
        {
            var resultado = await _descargadorRetenciones.DescargarAsync(id, ct);
            // This runs right after the download, and it also retries retentions that failed to
            // load in earlier runs of the same lot.
            var cargados = await CargarPendientesRetencionesAsync(id, ct);
            TempData["Aviso"] = $"Retenciones descargadas: {resultado.Nuevos} nuevas, {resultado.Duplicados} ya existían, {resultado.Rechazados} rechazadas. Cargadas al ADD: {cargados}.";
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "La descarga de retenciones falló: " + ex.Message;
        }
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Corrige como reintento un lote de retenciones/IP que quedó en error (o que se quedó Terminado sin
    /// haberse descargado) reintentando el paso según hasta dónde llegó, sin empezar de cero.
    /// Empresa inexistente o fuera del alcance de la sesión → 404.</summary>
    public async Task<IActionResult> OnPostReintentarRetencionesAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDeLoteRetencionesAsync(id, ct) is null)
        {
            return NotFound();
        }
        var lote = await _db.LotesRetenciones.FirstAsync(l => l.Id == id, ct);
        try
        {
            // The order matters. Known packages lead to a download, a missing request id leads to
            // a resend, and an error with a request id leads to a new verification. Any other
            // state changes nothing and only reports that.
            if (lote.Estado == EstadoLote.Error && !string.IsNullOrEmpty(lote.IdsPaquetesSat))
            {
                lote.Estado = EstadoLote.Listo;
                await _db.SaveChangesAsync(ct);
                await _descargadorRetenciones.DescargarAsync(id, ct);
                var cargados = await CargarPendientesRetencionesAsync(id, ct);
                TempData["Aviso"] = $"Reintento ejecutado: retenciones descargadas. Cargadas al ADD: {cargados}.";
            }
            else if (string.IsNullOrEmpty(lote.IdSolicitudSat))
            {
                await _solicitanteRetenciones.ReenviarAsync(id, ct);
                TempData["Aviso"] = "Reintento ejecutado: se volvió a enviar la solicitud de retenciones.";
            }
            else if (lote.Estado == EstadoLote.Error)
            {
                // The lot is moved out of Error and saved before verifying, as in the CFDI retry,
                // so the verifier starts from Solicitado.
                lote.Estado = EstadoLote.Solicitado;
                await _db.SaveChangesAsync(ct);
                await _verificadorRetenciones.VerificarAsync(id, ct);
                TempData["Aviso"] = "Reintento ejecutado: se volvió a verificar la solicitud de retenciones.";
            }
            else
            {
                TempData["Aviso"] = "Ese lote de retenciones no tiene nada que reintentar.";
            }
        }
        catch (Exception ex)
        {
            TempData["Aviso"] = "El reintento de retenciones falló: " + ex.Message;
        }
        return RedirectToPage(new { EmpresaId, Modalidad });
    }

    /// <summary>Carga al ADD todo lo pendiente de un lote de retenciones/IP descargado: las retenciones Nuevas
    /// y las que se habían quedado en fallo, solo de empresas con guid de ADD. Una retención que falla no
    /// detiene la carga de las demás.</summary>
    private async Task<int> CargarPendientesRetencionesAsync(int loteId, CancellationToken ct)
    {
        // Only retentions in Descargado or ErrorCargaDalriren are picked, and only when their company has a
        // non-empty GuidEmpresaDalriren. Others keep their state and are left for a later run.
        var ids = await _db.Retenciones
            .Where(r => r.LoteRetencionesId == loteId && (r.EstadoCarga == EstadoCfdi.Descargado || r.EstadoCarga == EstadoCfdi.ErrorCargaDalriren))
            .Where(r => _db.Empresas.Any(e => e.Id == r.EmpresaId && e.GuidEmpresaDalriren != ""))
            .Select(r => r.Id)
            .ToListAsync(ct);
        var cargados = 0;
        foreach (var id in ids)
        {
            try
            {
                // A false result means the retention was not loaded. It is not counted, and it is
                // not treated as a failure here.
                if (await _cargadorRetenciones.CargarAsync(id, ct)) { cargados++; }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation is left out of this catch so it ends the whole loop. Any other
                // failure only skips that retention, and clearing the tracker drops whatever the
                // failed attempt left tracked in this context, so it is not saved again by a later
                // load.
                _db.ChangeTracker.Clear();
            }
        }
        return cargados;
    }

    /// <summary>Si el lote descargado es de metadata y quedó Descargado, encola en segundo plano el encadenado a
    /// Folio/Cfdi. Cualquier otro caso → false (no se toca nada).</summary>
    private async Task<bool> EncolarEncadenadoSiEsMetadataAsync(int loteId, CancellationToken ct)
    {
        var lote = await _db.Lotes.FirstOrDefaultAsync(l => l.Id == loteId, ct);
        if (lote is null || lote.Modalidad != ModalidadSolicitud.Metadata || lote.Estado != EstadoLote.Completado)
        {
            return false;
        }
        // The job runs after this request has ended, so it is not given the request's token.
        _jobs.Enqueue<EncadenadorMetadata>(e => e.EncadenarAsync(loteId, CancellationToken.None));
        return true;
    }

    private async Task ConsultarAsync(CancellationToken ct)
    {
        // Reading TempData uses up the message, so a notice set before a redirect is shown only
        // once.
        Aviso = TempData["Aviso"] as string;
        if (!Filtrado && EmpresaId is null)
        {
        // El apuntador solo se aplica la primera vez (sin filtro explícito); si el usuario limpia el filtro, se respeta.
        EmpresaId = (await new ServicioEmpresaPredeterminada(_db).ObtenerAsync(UsuarioActual.Id(User), ct))?.Id;
        }
        if (EmpresaId is int empresaFiltrada)
        {
            // A company id that comes from the URL, or from the default, is checked against the
            // session before any of its data is read.
            await Acceso.ExigirAsync(empresaFiltrada, ct);
        }
        // When the list is empty, both queries below drop the company condition and list every
        // company's lots. A company taken from the URL narrows the list to that single id.
        List<int> alcance = EmpresaId is int ef ? new List<int> { ef } : await Acceso.RestringirAsync(null, ct);
        EmpresaFiltrada = EmpresaId is int id ? await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct) : null;

        // La bitácora ya no se filtra por tipo recibidas/emitidas — muestra ambos a la vez (con la modalidad y folio/UUID), destacando el del filtro.
        var cfdis = await _db.Lotes.Include(l => l.Empresa)
            .Where(l => alcance.Count == 0 || alcance.Contains(l.EmpresaId))
            .Where(l => Modalidad == null || l.Modalidad == Modalidad)
            .OrderByDescending(l => l.CreadoUtc).Take(100).ToListAsync(ct);
        // Retention lots are always labelled "XML", so they are left out completely when a
        // modalidad filter is active, even an XML filter.
        var listaRetenciones = Modalidad is null
            ? await _db.LotesRetenciones.Include(l => l.Empresa)
                .Where(l => alcance.Count == 0 || alcance.Contains(l.EmpresaId))
                .OrderByDescending(l => l.CreadoUtc).Take(100).ToListAsync(ct)
            : new List<LoteRetenciones>();

        // Each source is capped at its 100 newest lots, and then the two are merged and cut again.
        // For example, 100 CFDI plus 100 retention lots give 200 rows, of which the 100 newest by
        // CreadoUtc remain.
        Lotes = cfdis.Select(l => new FilaLote(ServicioDescarga.Cfdi, l.Id, l.Empresa, l.Origen, l.FechaInicio, l.FechaFin, l.Tipo, l.Modalidad.ToString(), l.Estado, l.UltimoError, l.CreadoUtc))
            .Concat(listaRetenciones.Select(l => new FilaLote(ServicioDescarga.Retenciones, l.Id, l.Empresa, l.Origen, l.FechaInicio, l.FechaFin, l.Tipo, "XML", l.Estado, l.UltimoError, l.CreadoUtc)))
            .OrderByDescending(f => f.CreadoUtc).Take(100).ToList();
    }
}
