/*
 * Creates and edits a company record for administrators; the whole page requires the
 * SoloAdministrador policy. GET either prepares an empty form with the ADD company selector or
 * loads an existing company with its accounting links, deletion state, support users, obligations
 * summary and fiscal profile. The main POST validates the form, saves through ServicioEmpresas,
 * and then sends new companies to Obligaciones or asks for a revalidation when the save linked the
 * company to the ADD. The other named handlers check access with AccesoEmpresas, run one action,
 * leave a message in TempData and redirect back to an anchor on this page, where OnGetAsync shows
 * it. Two extra GET handlers return a progress partial and a JSON lookup of an accounting base's
 * GUID for the browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Contabilizacion;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Empresas;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Web.Pages.Empresas;

[Authorize(Policy = "SoloAdministrador")]
public partial class EditarModel(AppDbContext db, ServicioEmpresas servicio,
    ILectorEmpresasDalriren lectorEmpresasDalriren, ILectorContabilidad lectorContabilidad,
    ServicioExclusiones exclusiones, TimeProvider reloj, ILogger<EditarModel> logger,
    IBackgroundJobClient jobs, ServicioContabilidadesEmpresa contabilidades,
    IBasesContablesEmpresa bases, ServicioEliminacionEmpresa eliminacion,
    PerfilFiscalEmpresaServicio perfil, DescargaXML.Core.Pendientes.IAvisoPendientes aviso) : PageModel
{
    /// <summary>
    /// The primary-constructor parameters are kept in readonly fields, and every handler works
    /// through these underscore names.
    /// </summary>
    private readonly AppDbContext _db = db;
    private readonly ServicioEmpresas _servicio = servicio;
    private readonly ILectorEmpresasDalriren _lectorEmpresasDalriren = lectorEmpresasDalriren;
    private readonly ILectorContabilidad _lectorContabilidad = lectorContabilidad;
    private readonly ServicioExclusiones _exclusiones = exclusiones;
    private readonly TimeProvider _reloj = reloj;
    private readonly ILogger<EditarModel> _logger = logger;
    private readonly IBackgroundJobClient _jobs = jobs;
    private readonly ServicioContabilidadesEmpresa _contabilidades = contabilidades;
    private readonly IBasesContablesEmpresa _bases = bases;
    private readonly ServicioEliminacionEmpresa _eliminacion = eliminacion;
    private readonly PerfilFiscalEmpresaServicio _perfil = perfil;
    private readonly DescargaXML.Core.Pendientes.IAvisoPendientes _aviso = aviso;

    /// <summary>
    /// A null Id means a new company and a value means an edit; OnGetAsync and OnPostAsync both
    /// branch on it, and on POST it comes back from the form.
    /// </summary>
    [BindProperty]
    public int? Id { get; set; }

    [BindProperty]
    [Required(ErrorMessage = "El RFC es obligatorio.")]
    public string Rfc { get; set; } = string.Empty;

    [BindProperty]
    [Required(ErrorMessage = "La razón social es obligatoria.")]
    public string RazonSocial { get; set; } = string.Empty;

    /// <summary>
    /// An empty string means no ADD link; the queries in this class treat only non-empty GUIDs as
    /// linked, and OnPostAsync turns a null value into empty before saving.
    /// </summary>
    [BindProperty]
    public string? GuidEmpresaDalriren { get; set; } = string.Empty;

    /// <summary>
    /// The Required rule is lifted in OnPostAsync when a new company is saved with SinAdd and no
    /// type, and the value then falls back to CFDI.
    /// </summary>
    [BindProperty]
    [Required(ErrorMessage = "Escribe el tipo de documento del ADD.")]
    public string TipoDocumentoDalriren { get; set; } = "CFDI";

    /// <summary>
    /// Not bound: it is computed again on every request from the stored company, in
    /// CargarEdicionAsync and in OnPostAsync.
    /// </summary>
    public bool MostrarSelectorAdd { get; private set; } = true;

    [BindProperty]
    public bool Activa { get; set; } = true;

    /// <summary>
    /// These display lists start empty so the view can enumerate them even when a load step is
    /// skipped or fails.
    /// </summary>
    public IReadOnlyList<string> ApoyosNombres { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<OpcionEmpresaDalriren> EmpresasDalriren { get; private set; } = Array.Empty<OpcionEmpresaDalriren>();
    public IReadOnlyList<EmpresaContable> EmpresasContables { get; private set; } = Array.Empty<EmpresaContable>();
    public IReadOnlyList<BaseContableRevisada> Contabilidades { get; private set; } = Array.Empty<BaseContableRevisada>();
    public IReadOnlyList<EmpresaContable> ContablesParaLigar { get; private set; } = Array.Empty<EmpresaContable>();

    /// <summary>
    /// Maps a base state to a CSS class and a label, for example RfcDistinto gives dx-estado-error
    /// and "RFC distinto"; any state without its own arm shows as neutral "Sin revisar".
    /// </summary>
    public static (string Css, string Texto) EstadoVisual(EstadoBaseContable estado) => estado switch
    {
        EstadoBaseContable.Vigente => ("dx-estado-ok", "Vigente"),
        EstadoBaseContable.IdentificadorCambiado => ("dx-estado-alerta", "Identificador cambiado"),
        EstadoBaseContable.RfcDistinto => ("dx-estado-error", "RFC distinto"),
        EstadoBaseContable.NoExiste => ("dx-estado-error", "No existe"),
        EstadoBaseContable.SinPermiso => ("dx-estado-alerta", "Sin permiso"),
        EstadoBaseContable.NoSeLee => ("dx-estado-alerta", "No se lee"),
        _ => ("dx-estado-neutro", "Sin revisar"),
    };

    // Campos del perfil fiscal para mostrar al admin
    public DatosPerfilFiscal PerfilFormulario { get; private set; } = PerfilFiscalVista.DesdeManual(null);

    /// <summary>
    /// Access on this GET rests on the page-level policy; the handlers below also run
    /// AccesoEmpresas.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(int? id, CancellationToken ct)
    {
        // A new company only needs the ADD selector, so nothing else is loaded.
        if (id is null)
        {
            await CargarEmpresasDalrirenAsync(ct);
            return Page();
        }

        var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == id, ct);
        // An unknown id gives 404 before any other data is read.
        if (empresa is null) return NotFound();

        // Aunque termine en segundo plano, al abrirla se muestra el último paso
        // en vez de dejarla en
        // «eliminándose» para siempre.
        await _eliminacion.CerrarInterrumpidasAsync(ct);

        // Messages left by the delete and fiscal-profile handlers are read after loading, and
        // reading TempData uses them up, so they show once.
        await CargarEdicionAsync(empresa, ct);
        ErrorEliminacion = TempData["EliminarError"] as string;
        PerfilAviso = TempData["PerfilAviso"] as string;
        return Page();
    }

    /// <summary>
    /// Shared by the edit GET and by the failure path of the fiscal-profile POST. It copies the
    /// entity into the form properties, then loads the ADD selector (only when shown), accounting
    /// data, deletion state, user names, the obligations summary and the profile.
    /// </summary>
    private async Task CargarEdicionAsync(Empresa empresa, CancellationToken ct)
    {
        Id = empresa.Id;
        Rfc = empresa.Rfc;
        RazonSocial = empresa.RazonSocial;
        GuidEmpresaDalriren = empresa.GuidEmpresaDalriren;
        TipoDocumentoDalriren = empresa.TipoDocumentoDalriren;
        Activa = empresa.Activa;
        ZonaFronteraNorte = empresa.ZonaFronteraNorte;
        // Only whether an encrypted key password exists reaches the page, never the stored value.
        TienePasswordGuardada = !string.IsNullOrEmpty(empresa.PasswordLlaveCifrada);
        EmpresaTieneAdd = empresa.TieneAdd;
        // Si ya tiene ADD, el selector queda oculto: su GUID se muestra fijo y no se confunden
        MostrarSelectorAdd = !EmpresaTieneAdd;
        // Editando una empresa que ya tiene ADD no se permite cambiar su GUID: alguien
        // podría apuntarla al ADD de otra empresa y desasignar facilidades ajenas.
        if (MostrarSelectorAdd) await CargarEmpresasDalrirenAsync(ct);

        await CargarContabilidadAsync(empresa, ct);

        // The newest active deletion request, by Id, is kept; EliminacionBloqueada depends on it
        // being set.
        EliminacionActiva = await EliminacionEmpresaVista.Activas(_db, _reloj.GetUtcNow().UtcDateTime)
            .Where(s => s.EmpresaId == empresa.Id)
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync(ct);

        // The responsible user's id is added to the support ids so one query resolves every name
        // needed.
        var idsApoyo = await _db.EmpresasApoyo.AsNoTracking()
            .Where(a => a.EmpresaId == empresa.Id)
            .Select(a => a.UsuarioId)
            .ToListAsync(ct);
        // El responsable es quien cuenta; aparece aparte.
        if (empresa.ResponsableId is int idResp) idsApoyo.Add(idResp);

        var nombres = await _db.Usuarios.AsNoTracking()
            .Where(u => idsApoyo.Contains(u.Id))
            .Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos })
            .ToListAsync(ct);
        var porId = nombres.ToDictionary(
            u => u.Id, u => Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos));

        // Stays null when the responsible user's row is not found.
        ResponsableNombre = empresa.ResponsableId is int idR
            ? porId.GetValueOrDefault(idR) : null;

        // Drops the responsible, removes repeats, uses "#id" for users without a row, and sorts by
        // name; for example ids 4, 7, 4 with responsible 7 and no row for 4 give just "#4".
        ApoyosNombres = idsApoyo
            .Where(i => i != empresa.ResponsableId)
            .Distinct()
            .Select(i => porId.GetValueOrDefault(i) ?? $"#{i}")
            .OrderBy(n => n)
            .ToList();
        // Resumen de qué no se evalúa, para mostrarlo sin entrar a Obligaciones.
        var cfg = _exclusiones;
        // The year comes from Mexico local time, not UTC, so near the year change it can differ
        // from the UTC year.
        var ejercicio = HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).Year;
        ResumenObligaciones = await cfg.ResumenAsync(
            empresa.Id, ejercicio, ct);

        var ahoraUtc = _reloj.GetUtcNow().UtcDateTime;
        // Builds the read-only profile view from the automatic data, with the clock value for
        // anything time-dependent.
        PerfilVista = PerfilFiscalVista.Crear(
            empresa.Rfc, await _perfil.LeerAutomaticosAsync(empresa.Id, ct),
            null, ahoraUtc);
        // Los campos manuales, para prellenar el formulario del card
        PerfilFormulario = PerfilFiscalVista.DesdeManual(
            await _perfil.LeerManualAsync(empresa.Id, ct));
    }

    // El card de perfil fiscal tiene su propio actualizar, sin tocar el resto de la empresa
    public async Task<IActionResult> OnPostPerfilFiscalAsync(
        int id, string nombreRepresentante, DateTime? fechaConstitucion,
        string numeroEscritura, string notaria, string registroEstatal,
        string claveInfonavit, string correoContacto, string telefonoContacto,
        string notas, CancellationToken ct)
    {
        // The company id arrives as a plain handler parameter, so access and the admin check are
        // done here and not left to the form.
        var acceso = new AccesoEmpresas(_db, UsuarioActual.Id(User));
        await acceso.ExigirAsync(id, ct);                           // 404, no 403
        if (!await acceso.EsAdministradorAsync(ct)) return Forbid();

        // The form fields are gathered in the positional order DatosPerfilFiscal takes.
        var datos = new DatosPerfilFiscal(
            nombreRepresentante, fechaConstitucion, numeroEscritura, notaria,
            registroEstatal, claveInfonavit, correoContacto, telefonoContacto, notas);

        // On success the redirect ends at the perfil-fiscal anchor, and OnGetAsync shows
        // PerfilAviso there.
        var resultado = await _perfil.GuardarAsync(id, datos, ct);
        if (resultado.Exito)
        {
            TempData["PerfilAviso"] = "Perfil fiscal guardado.";
            return RedirectToPage("Editar", null, new { id }, "perfil-fiscal");
        }

        // Con error, se recarga la página con el formulario y el aviso
        var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (empresa is null) return NotFound();
        // CargarEdicionAsync fills PerfilFormulario from the database, so the submitted data is
        // put back afterwards; otherwise the user's input would be lost along with the error.
        await CargarEdicionAsync(empresa, ct);
        PerfilFormulario = datos;
        PerfilError = resultado.Error;
        return Page();
    }

    /// <summary>
    /// Only taken into account for a new company, where it means the company is saved without an
    /// ADD GUID.
    /// </summary>
    [BindProperty]
    public bool SinAdd { get; set; }

    /// <summary>
    /// Si esta empresa ya tiene ADD: entonces el selector queda oculto y su GUID se queda
    /// tal cual. No es solo presentación: si siguiera en la lista, al guardar desasignaría
    /// de su ADD a cualquiera que tuviera ese GUID (es único por base).
    /// </summary>
    public bool EmpresaTieneAdd { get; private set; }

    /// <summary>
    /// OnPostAsync compares this with the stored value to decide whether pending items are
    /// evaluated again.
    /// </summary>
    [BindProperty]
    public bool ZonaFronteraNorte { get; set; }

    // Certificados (opcionales): solo se consideran si llegaron archivos
    [BindProperty]
    public IFormFile? ArchivoCer { get; set; }
    /// <summary>
    /// Read into bytes by LeerAsync; an absent or empty upload is sent as null.
    /// </summary>
    [BindProperty]
    public IFormFile? ArchivoKey { get; set; }

    /// <summary>
    /// Bound on POST only; the page learns just whether a password exists, through
    /// TienePasswordGuardada.
    /// </summary>
    [BindProperty]
    public string? PasswordLlave { get; set; }

    public bool TienePasswordGuardada { get; private set; }

    public string? ResumenObligaciones { get; private set; }

    public string? ResponsableNombre { get; private set; }

    public bool ErrorListaEmpresasDalriren { get; private set; }

    public bool PuedeAdministrar { get; private set; }

    public string? AvisoContabilidad { get; private set; }

    public string? ErrorContabilidad { get; private set; }

    public PoliticaContabilizacion PoliticaActual { get; private set; }

    public AvanceRevalidacion? Revalidacion { get; private set; }

    public bool RevalidacionEnCurso { get; private set; }

    public bool EliminandoEmpresa { get; private set; }

    /// <summary>
    /// The accounting section is locked while a revalidation is running or the company is being
    /// deleted.
    /// </summary>
    public bool ContabilidadBloqueada => RevalidacionEnCurso || EliminandoEmpresa;

    public bool RevalidacionActiva { get; private set; }

    public SolicitudEliminacionEmpresa? EliminacionActiva { get; private set; }

    public string? ErrorEliminacion { get; private set; }

    /// <summary>
    /// Deletion is locked while a revalidation is active or a deletion request is already open.
    /// </summary>
    public bool EliminacionBloqueada => RevalidacionActiva || EliminacionActiva is not null;

    public PerfilFiscalVista? PerfilVista { get; private set; }

    public string? PerfilError { get; private set; }

    public string? PerfilAviso { get; private set; }

    /// <summary>
    /// Saves the main form; new companies go to Obligaciones, edits go to the index, and validation
    /// or save errors redisplay the page.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // Computed from the stored row rather than from the form: the company already has ADD when
        // its saved GUID is not empty.
        EmpresaTieneAdd = Id is int idActual
            && await _db.Empresas.AnyAsync(
                e => e.Id == idActual && e.GuidEmpresaDalriren != "", ct);
        MostrarSelectorAdd = !EmpresaTieneAdd;

        // A new company marked without ADD always has its GUID cleared, whatever the form sent.
        if (Id is null && SinAdd)
        {
            GuidEmpresaDalriren = string.Empty;
            // «Omitir» no trae tipo de documento: no debe invalidar el alta.
            if (string.IsNullOrWhiteSpace(TipoDocumentoDalriren))
            {
                TipoDocumentoDalriren = "CFDI";
                // The Required error from the blank value is removed, since the value was just
                // filled.
                ModelState.Remove(nameof(TipoDocumentoDalriren));
            }
        }
        else if (Id is null && string.IsNullOrWhiteSpace(GuidEmpresaDalriren))
        {
            // A new company needs a GUID unless it is marked without ADD; for edits a blank GUID
            // is not checked here.
            ModelState.AddModelError("GuidEmpresaDalriren",
                "Elige su empresa del ADD o marca que no usa el ADD.");
        }

        if (!ModelState.IsValid)
        {
            // Only the ADD selector is reloaded; the other edit-time data is not rebuilt on this
            // path.
            if (MostrarSelectorAdd) await CargarEmpresasDalrirenAsync(ct);
            return Page();
        }

        // The stored zone is read before saving so a change can be seen; it is null for a new
        // company or a missing row, and then no reevaluation follows.
        var zonaAntes = Id is int idAntes
            ? await _db.Empresas.AsNoTracking()
                .Where(e => e.Id == idAntes).Select(e => (bool?)e.ZonaFronteraNorte)
                .FirstOrDefaultAsync(ct)
            : null;

        ResultadoGuardarEmpresa resultado;
        try
        {
            // Certificate files are read into byte arrays while the record is built; a null file
            // means no new certificate was sent.
            resultado = await _servicio.GuardarAsync(
                new DatosEmpresa(Id, Rfc, RazonSocial, GuidEmpresaDalriren ?? string.Empty,
                    TipoDocumentoDalriren, Activa,
                    await LeerAsync(ArchivoCer, ct),
                    await LeerAsync(ArchivoKey, ct),
                    PasswordLlave,
                    ZonaFronteraNorte), ct);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation errors from the save become a form-level message; any
            // other exception propagates.
            ModelState.AddModelError(string.Empty, ex.Message);
            if (MostrarSelectorAdd) await CargarEmpresasDalrirenAsync(ct);
            return Page();
        }

        // Reevaluation runs only when the saved zone differs from the stored one, and it is asked
        // for the nomina source.
        if (zonaAntes is bool antes && antes != ZonaFronteraNorte)
            // Cambiar la zona cambia lo que se evalúa: se vuelven a revisar sus pendientes.
            _aviso.Reevaluar(new[] { resultado.Id }, DescargaXML.Core.Dominio.FuentePendientes.Nomina);

        // Alta nueva: primero se le dice qué obligaciones no se
        // evalúan (o se omite y queda "no decidido"), y de ahí al Índice.
        if (Id is null)
        {
            TempData["Aviso"] = "Empresa creada. Si el contribuyente tiene facilidades, marca aquí qué no se evalúa; si no, pulsa Omitir.";
            // alta = true tells Obligaciones it is part of creating the company.
            return RedirectToPage("Obligaciones", new { id = resultado.Id, alta = true });
        }

        if (resultado.VinculadaAlAdd)
        {
            // Igual que al ligar una contabilidad: que se ponga de una vez al día con lo que
            // ya tiene el ADD, en vez de esperar a que surja otro motivo para revisarla.
            // Si algo de lo que pide sigue abierto, se sale con mensaje y se queda donde mismo.
            try
            {
                // The company is already saved at this point; a failed request only changes the
                // message, and the redirect still goes to the index.
                await _contabilidades.SolicitarRevalidacionAsync(
                    resultado.Id, "Vinculación al ADD", UsuarioActual.Id(User), ct);
                TempData["Aviso"] =
                    "Empresa vinculada al ADD. Se está revisando lo que ya tiene el ADD y los CFDI "
                    + "y retenciones que falten se van a subir en segundo plano.";
            }
            catch (InvalidOperationException ex)
            {
                // The service's message is appended so the user sees why the review did not start.
                TempData["Aviso"] = "Empresa vinculada al ADD. " + ex.Message;
            }
        }
        return RedirectToPage("Index");
    }

    /// <summary>Liga una empresa de Contabilidad a esta empresa.</summary>
    public Task<IActionResult> OnPostAgregarContabilidadAsync(
        int id, string alias, bool usarParaAdd, CancellationToken ct)
    {
        // The blank-alias check runs inside the action so its exception takes the same TempData
        // error path as the service's own errors.
        return EjecutarContabilidadAsync(id, "Contabilidad ligada.",
            uid =>
            {
                if (string.IsNullOrWhiteSpace(alias))
                    throw new InvalidOperationException(
                        "Elige la contabilidad que quieres ligar.");
                return _contabilidades.AgregarAsync(id, alias, usarParaAdd, uid, ct);
            }, ct);
    }

    /// <summary>Quita una contabilidad ligada de la empresa.</summary>
    public Task<IActionResult> OnPostQuitarContabilidadAsync(
        int id, string alias, CancellationToken ct)
    {
        // A null alias is sent as an empty string, and the service decides what that means.
        return EjecutarContabilidadAsync(id, "Contabilidad quitada.",
            uid => _contabilidades.QuitarAsync(id, alias ?? string.Empty, uid, ct), ct);
    }

    /// <summary>
    /// Elige la contabilidad ligada que se usa para el ADD.
    /// </summary>
    public Task<IActionResult> OnPostUsarParaAddAsync(
        int id, string alias, CancellationToken ct)
    {
        return EjecutarContabilidadAsync(id, "Contabilidad elegida para el ADD.",
            uid => _contabilidades.UsarParaAddAsync(id, alias ?? string.Empty, uid, ct), ct);
    }

    public Task<IActionResult> OnPostPoliticaContabilizacionAsync(
        int id, int politica, CancellationToken ct)
    {
        // The handler receives the policy as a raw integer from the form and checks it before
        // changing the company.
        return EjecutarContabilidadAsync(id, "Forma de contabilizar guardada.",
            async uid =>
            {
                // Mientras la empresa se elimina, su sección Contabilidad no se cambia.
                var eliminándose = await _contabilidades.HayEliminacionEnCursoAsync(id, ct);
                if (eliminándose)
                    throw new InvalidOperationException(
                        "La empresa se está eliminando; la sección Contabilidad no se puede cambiar.");

                // Rejects values outside the enum; for example 99 is refused even though the cast
                // would succeed.
                if (!Enum.IsDefined(typeof(PoliticaContabilizacion), politica))
                    throw new InvalidOperationException(
                        "Elige una forma de contabilizar de la lista.");

                // Runs after ExigirAsync; if the row is missing, FirstAsync throws
                // InvalidOperationException, which the wrapper shows as a message.
                var empresa = await _db.Empresas.FirstAsync(e => e.Id == id, ct);
                empresa.PoliticaContabilizacion = (PoliticaContabilizacion)politica;
                await _db.SaveChangesAsync(ct);
            }, ct);
    }

    public Task<IActionResult> OnPostVolverARevisarAsync(int id, CancellationToken ct)
    {
        // The reason "Volver a revisar" is sent with the request, as "Vinculación al ADD" is from
        // OnPostAsync.
        return EjecutarContabilidadAsync(id, "Se pidió revisar de nuevo el ADD.",
            uid => _contabilidades.SolicitarRevalidacionAsync(id, "Volver a revisar", uid, ct), ct);
    }

    /// <summary>Acepta el identificador nuevo de una base que se renombró o se movió.</summary>
    public Task<IActionResult> OnPostAceptarIdentificadorAsync(
        int id, string alias, CancellationToken ct)
    {
        return EjecutarContabilidadAsync(id, "Identificador nuevo aceptado.",
            uid => _contabilidades.AceptarIdentificadorAsync(id, alias ?? string.Empty, uid, ct), ct);
    }

    /// <summary>
    /// Verifica permisos (404 de ocultación, 403 si no es administrador) y ejecuta la
    /// acción. Los mensajes de negocio salen con TempData y se muestran en el mismo lugar.
    /// </summary>
    private async Task<IActionResult> EjecutarContabilidadAsync(
        int id, string aviso, Func<int?, Task> accion, CancellationToken ct)
    {
        // The order is access (404), admin (403), action, message, redirect; the user id goes to
        // the action as nullable.
        var usuarioId = UsuarioActual.Id(User);
        var acceso = new AccesoEmpresas(_db, usuarioId);
        await acceso.ExigirAsync(id, ct);
        if (!await acceso.EsAdministradorAsync(ct)) return Forbid();

        try
        {
            // Only InvalidOperationException becomes a user message; other exceptions propagate.
            await accion(usuarioId);
            TempData["ContabilidadAviso"] = aviso;
        }
        catch (InvalidOperationException ex)
        {
            TempData["ContabilidadError"] = ex.Message;
        }

        // The redirect ends at the contabilidad anchor, where both TempData keys are shown.
        return RedirectToPage("Editar", null, new { id }, "contabilidad");
    }

    /// <summary>
    /// Pide eliminar la empresa: Control Agent hace el respaldo y luego la borra.
    /// </summary>
    public async Task<IActionResult> OnPostEliminarEmpresaAsync(
        int id, string? rfc, CancellationToken ct)
    {
        // The same access then admin checks as the accounting handlers, done here because this
        // handler has its own error handling.
        var usuarioId = UsuarioActual.Id(User);
        var acceso = new AccesoEmpresas(_db, usuarioId);
        await acceso.ExigirAsync(id, ct);                           // 404, no 403
        if (!await acceso.EsAdministradorAsync(ct)) return Forbid();

        try
        {
            // On success the company is no longer shown by the normal query, so the handler leaves
            // for the index.
            var solicitud = await _eliminacion.SolicitarAsync(
                id, rfc!, usuarioId!.Value, ct);
            TempData["Aviso"] =
                $"Se pidió eliminar {solicitud.Rfc}. Control Agent hará el respaldo y "
                + "luego borrará la empresa; el avance está en Respaldos.";
            // Sale directo al Índice: la consulta de siempre ya no la alcanza.
            return RedirectToPage("Index");
        }
        catch (InvalidOperationException ex)
        {
            // Business refusals from the service are shown as they come.
            TempData["EliminarError"] = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures are logged with the company id and shown as a generic message;
            // cancellation is not caught here and propagates.
            _logger.LogError(ex, "No se pudo pedir la eliminación de la empresa {Id}", id);
            TempData["EliminarError"] =
                "No se pudo pedir la eliminación. Intenta de nuevo; si sigue igual, "
                + "revisa el registro del sitio.";
        }

        // Returns to the eliminar anchor, and OnGetAsync reads EliminarError to show it.
        return RedirectToPage("Editar", null, new { id }, "eliminar");
    }

    /// <summary>Fragmento con los pasos del último reconocimiento, para mirarlos avanzar.</summary>
    public async Task<IActionResult> OnGetAvanceRevalidacionAsync(int id, CancellationToken ct)
    {
        // Polled fragment with the same access and admin checks as the POST handlers.
        var acceso = new AccesoEmpresas(_db, UsuarioActual.Id(User));
        await acceso.ExigirAsync(id, ct);
        if (!await acceso.EsAdministradorAsync(ct)) return Forbid();

        await CargarRevalidacionAsync(id, ct);
        // No revalidation has ever been recorded for the company, so the fragment has nothing to
        // show.
        if (Revalidacion is null) return new NoContentResult();

        return Partial("_RevalidacionAvance", Revalidacion);
    }

    /// <summary>
    /// Fills the revalidation flags and the latest progress view, which both this page and the
    /// progress fragment read.
    /// </summary>
    private async Task CargarRevalidacionAsync(int empresaId, CancellationToken ct)
    {
        RevalidacionActiva = await _contabilidades.HayRevalidacionActivaAsync(empresaId, ct);

        // The latest revalidation is the one with the highest Id.
        var revalidacion = await _db.RevalidacionesContables.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId).OrderByDescending(r => r.Id)
            .FirstOrDefaultAsync(ct);
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Read before building the progress view so its Bloqueada copy reflects a deletion in
        // progress.
        EliminandoEmpresa = await _contabilidades.HayEliminacionEnCursoAsync(empresaId, ct);
        // The with expression copies the progress record and changes only Bloqueada.
        Revalidacion = revalidacion is null
            ? null
            : AvanceRevalidacion.Desde(revalidacion, ahora) with
                { Bloqueada = EliminandoEmpresa };
        RevalidacionEnCurso = await _contabilidades.HayRevalidacionEnCursoAsync(empresaId, ct);
    }

    /// <summary>
    /// Llena el selector de empresas del ADD con las que aún no están dadas de alta.
    /// Si el ADD no responde, el formulario sigue ofreciendo «Omitir».
    /// </summary>
    private async Task CargarEmpresasDalrirenAsync(CancellationToken ct)
    {
        // If the ADD list fails, the Contabilidad list is not attempted and EmpresasContables
        // stays empty. Only this outer failure sets ErrorListaEmpresasDalriren.
        try
        {
            // The ADD directory is read first, then the non-empty GUIDs already in use, and both
            // go to Construir.
            var empresasDalriren = await _lectorEmpresasDalriren.ListarAsync(ct);
            var ligadas = await _db.Empresas
                .Where(e => e.GuidEmpresaDalriren != "")
                .Select(e => e.GuidEmpresaDalriren)
                .ToListAsync(ct);
            EmpresasDalriren = SelectorEmpresasDalriren.Construir(empresasDalriren, ligadas);

            // Empresas de Contabilidad para el formulario; opcionales porque el ADD
            // sigue siendo el origen normal.
            try { EmpresasContables = await _lectorContabilidad.ListarEmpresasContablesAsync(ct); }
            catch (Exception ex)
            {
                // This failure only empties the accounting list; the ADD selector is still filled.
                _logger.LogWarning(ex, "No se pudo leer la lista de empresas de Contabilidad.");
                EmpresasContables = Array.Empty<EmpresaContable>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo leer el directorio de empresas de DALRIREN (DB_Directory).");
            // The flag lets the form report that the ADD list could not be read.
            ErrorListaEmpresasDalriren = true;
        }
    }

    /// <summary>Busca la EmpresaID y el GUID de una empresa de Contabilidad por alias.</summary>
    public async Task<JsonResult> OnGetGuidContableAsync(string alias, CancellationToken ct)
    {
        // A blank alias is answered as noExiste without querying the base.
        if (string.IsNullOrWhiteSpace(alias))
            return new JsonResult(new { estado = "noExiste", guid = (string?)null, mensaje = "No se encontró esa empresa de Contabilidad." });

        try
        {
            var r = await _lectorContabilidad.LeerGuidContableAsync(alias, ct);
            // Every reply has the shape estado, guid, mensaje; only the Ok state goes on to check
            // the ADD directory, and guid is null in every reply except "ok".
            return r.Estado switch
            {
                EstadoGuidContable.Ok => await VerificarYResponderGuidAsync(r.Guid, ct),
                EstadoGuidContable.SinGuid => new JsonResult(new { estado = "sinGuid", guid = (string?)null, mensaje = "La base " + alias + " no tiene GUID del ADD." }),
                EstadoGuidContable.SinPermiso => new JsonResult(new { estado = "sinPermiso", guid = (string?)null, mensaje = "La app no tiene permiso de lectura en " + alias + "; pídelo y vuelve a intentar." }),
                EstadoGuidContable.NoExiste => new JsonResult(new { estado = "noExiste", guid = (string?)null, mensaje = "No se encontró esa empresa de Contabilidad." }),
                _ => new JsonResult(new { estado = "error", guid = (string?)null, mensaje = "Estado desconocido." })
            };
        }
        catch (Exception ex)
        {
            // Any read error is logged with the alias and answered as estado error, never as an
            // exception to the browser.
            _logger.LogWarning(ex, "Error al leer GUID de la base contable {Alias}", alias);
            return new JsonResult(new { estado = "error", guid = (string?)null, mensaje = "No se pudo leer la base " + alias + "; intenta de nuevo." });
        }
    }

    /// <summary>
    /// Accepts the GUID only if it is in the ADD directory and no stored company uses it yet;
    /// otherwise it replies sinAdd or registrada.
    /// </summary>
    private async Task<JsonResult> VerificarYResponderGuidAsync(string guid, CancellationToken ct)
    {
        try
        {
            var empresasDalriren = await _lectorEmpresasDalriren.ListarAsync(ct);
            // Case-insensitive, so a GUID read in upper case still matches the directory entry.
            var empresa = empresasDalriren.FirstOrDefault(e => string.Equals(e.Guid, guid, StringComparison.OrdinalIgnoreCase));
            if (empresa is null)
                return new JsonResult(new { estado = "sinAdd", guid = (string?)null, mensaje = "Esta empresa de Contabilidad no tiene GUID en el ADD." });

            // The non-empty GUIDs are loaded and then compared case-insensitively in memory.
            var ligadas = await _db.Empresas.Where(e => e.GuidEmpresaDalriren != "").Select(e => e.GuidEmpresaDalriren).ToListAsync(ct);
            if (ligadas.Any(g => string.Equals(g, guid, StringComparison.OrdinalIgnoreCase)))
                return new JsonResult(new { estado = "registrada", guid = (string?)null, mensaje = "Esta empresa ya está dada de alta." });

            // The GUID is returned in lower case, so for example an upper-case value from the base
            // comes back lower-cased.
            return new JsonResult(new { estado = "ok", guid = guid.ToLowerInvariant(), mensaje = "Listo: se eligió su empresa del ADD." });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error al verificar GUID en ADD");
            // Errors while checking are logged and answered as estado error with guid null.
            return new JsonResult(new { estado = "error", guid = (string?)null, mensaje = "No se pudo verificar el GUID; intenta de nuevo." });
        }
    }

    private static async Task<byte[]?> LeerAsync(IFormFile? archivo, CancellationToken ct)
    {
        // A missing upload and a zero-length upload both give null, so an empty file field means
        // no file.
        if (archivo is null || archivo.Length == 0) return null;
        // The whole upload is buffered in memory before it is turned into the array.
        using var memoria = new MemoryStream();
        await archivo.CopyToAsync(memoria, ct);
        return memoria.ToArray();
    }
}
