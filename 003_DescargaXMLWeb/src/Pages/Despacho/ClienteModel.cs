/*
 * Razor page model for the pending items of the single company whose id comes from the route. GET
 * checks through CargarEncabezadoAsync that the company is the user's and still active. It then
 * loads the in-progress flag, candidates, the exclusion summary and the figures, and fills only
 * the data of the chosen view before calling Componer. The POST handlers (recalculate, and save,
 * activate or delete a recurrent item) limit their work to this company. They leave their message
 * in TempData["Aviso"] and redirect with the current filters, so the next GET shows that message.
 */
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.Pendientes;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Despacho;

/// <summary>
/// El trabajo de un cliente: los pendientes de una sola empresa, con su encabezado de
/// revisiones y el botón para recalcularla.
/// </summary>
public class ClienteModel : PaginaPendientesModel
{
    /// <summary>
    /// Accepted view names, handed to NormalizarVista with "lista" as the default.
    /// </summary>
    private static readonly string[] Vistas = ["lista", "columnas", "calendario"];
    private readonly ServicioActualizacionPendientes _actualizacion;
    private readonly ServicioExclusiones _exclusiones;
    private readonly ServicioRecurrentes _recurrentes;

    public ClienteModel(ConsultaPendientes consulta, ServicioPendientes servicio, ServicioManuales manuales,
        ServicioHoras horas, ServicioActualizacionPendientes actualizacion, ServicioExclusiones exclusiones,
        ServicioRecurrentes recurrentes, IEmpresasDelUsuario mias, TimeProvider reloj,
        DetallePendientesLista detalleLista)
        : base(consulta, servicio, manuales, horas, mias, reloj, detalleLista)
    {
        _actualizacion = actualizacion;
        _exclusiones = exclusiones;
        _recurrentes = recurrentes;
    }

    /// <summary>
    /// Bound on GET too, so it comes from the route or query. Every handler checks it against the
    /// user's companies before using it, either directly or through EmpresasPermitidasAsync.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int Id { get; set; }

    /// <summary>
    /// Assigned only by CargarEncabezadoAsync, so it holds a value only after that method has
    /// returned true.
    /// </summary>
    public EncabezadoCliente Encabezado { get; private set; } = null!;

    public string VistaActual { get; private set; } = "lista";

    /// <summary>Las obligaciones marcadas para no evaluarse este año; null si no hay ninguna.</summary>
    public string? ResumenObligaciones { get; private set; }

    /// <summary>Si hay una actualización en marcha para esta empresa.</summary>
    public bool EnCurso { get; private set; }

    /// <summary>
    /// The only company offered for a new item is this page's, built from the header. The list is
    /// empty while the header is not loaded.
    /// </summary>
    public override IReadOnlyList<Empresa> EmpresasParaNuevo =>
        Encabezado is { } e ? [new Empresa { Id = e.EmpresaId, Rfc = e.Rfc, RazonSocial = e.RazonSocial }] : [];

    protected override string VistaMostrada => VistaActual;

    /// <summary>
    /// Each company has its own page path, built from the bound id.
    /// </summary>
    protected override string RutaPagina => "/Despacho/Cliente/" + Id;

    protected override bool ConEmpresa => false;

    protected override string TituloExportacion => "Pendientes de " + Encabezado.RazonSocial;

    /// <summary>
    /// Null-conditional because the header can still be unloaded when this is read.
    /// </summary>
    protected override string? RfcExportacion => Encabezado?.Rfc;

    /// <summary>
    /// Narrows the base class to one company: [Id] when the user has it, otherwise an empty list. A
    /// recurrent action aimed at another company's id therefore receives no allowed company.
    /// </summary>
    protected override async Task<IReadOnlyList<int>> EmpresasPermitidasAsync(CancellationToken ct) =>
        (await MisEmpresasAsync(ct)).Contains(Id) ? [Id] : [];

    /// <summary>
    /// The current filters plus the id, so every redirect lands back on this same company with the
    /// same filters.
    /// </summary>
    protected override object RutaVolver()
    {
        var ruta = RutaFiltros();
        ruta["id"] = Id;
        return ruta;
    }

    /// <summary>
    /// Returns null when the company is not the user's or is no longer active. Otherwise it loads
    /// the candidates and forces the list view, so an export uses the list layout whatever view was
    /// requested.
    /// </summary>
    protected override async Task<IReadOnlyList<int>?> IdsExportacionAsync(CancellationToken ct)
    {
        if (!await CargarEncabezadoAsync(ct)) return null;
        Candidatos = await Consulta.CandidatosAsync([Id], ct);
        VistaActual = "lista";
        return [Id];
    }

    /// <summary>La consulta con otro alcance; la empresa ya va en la ruta.</summary>
    public string ConsultaConAlcance(string alcance) => ConsultaConAlcance(alcance, null);

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // The message left by a POST handler before its redirect.
        Aviso = TempData["Aviso"] as string;
        ArmarFiltro();
        VistaActual = NormalizarVista(Vista, Vistas, "lista");
        // A company that is not the user's and one without a header both give NotFound, so the two
        // cases look the same from outside.
        if (!await CargarEncabezadoAsync(ct)) return NotFound();
        IReadOnlyList<int> ids = [Id];
        EnCurso = _actualizacion.EnCurso(ids);
        Candidatos = await Consulta.CandidatosAsync(ids, ct);
        ResumenObligaciones = await _exclusiones.ResumenAsync(Id, Hoy.Year, ct);
        // The figures use the filter for every view; only the data below depends on the view.
        Cifras = await Consulta.CifrasAsync(ids, Filtro, Hoy, ct);
        bool hay;
        // Loads only what the visible view needs and sets hay for Componer. Columns with totals 0,
        // 0 and 3 sum to 3, so hay is true. The calendar always counts as having content, and the
        // list counts Pendientes.
        switch (VistaActual)
        {
            case "columnas":
                Columnas = await Consulta.ColumnasAsync(ids, Filtro, Hoy, ct);
                hay = Columnas.Sum(c => c.Total) > 0;
                break;
            case "calendario":
                await CargarCalendarioAsync(ids, ct);
                hay = true;
                break;
            default:
                await CargarVistaListaAsync(ids, ct);
                hay = Pendientes.Count > 0;
                break;
        }
        Componer(null, hay);
        return Page();
    }

    public async Task<IActionResult> OnPostRecalcularAsync(CancellationToken ct)
    {
        // The ownership check is repeated here because a POST never goes through
        // CargarEncabezadoAsync.
        if (!(await MisEmpresasAsync(ct)).Contains(Id)) return NotFound();
        // The service decides whether to start a recalculation; only its message is kept, for the
        // page shown after the redirect.
        TempData["Aviso"] = _actualizacion.Solicitar([Id]).Mensaje;
        return RedirectToPage(RutaVolver());
    }

    /// <summary>Alta o cambio de un recurrente de esta empresa; al guardar crea los periodos que ya tocan.</summary>
    public Task<IActionResult> OnPostGuardarRecurrenteAsync(int? recurrenteId, string? recTitulo,
        string? recDescripcion, SeveridadPendiente recSeveridad, FrecuenciaRecurrente recFrecuencia,
        DayOfWeek? recDiaSemana, int? recDia, int? recMesInicio, int recAnticipacion, CancellationToken ct)
        => AplicarRecurrenteAsync(permitidas => _recurrentes.GuardarAsync(permitidas, recurrenteId,
            new DatosRecurrente(Id, recTitulo, recDescripcion, recSeveridad, recFrecuencia, recDiaSemana, recDia,
                recMesInicio, recAnticipacion), Usuario, ct), ct);

    /// <summary>
    /// The allowed-company list reaches the service, which receives an empty list when this company
    /// is not the user's.
    /// </summary>
    public Task<IActionResult> OnPostActivarRecurrenteAsync(int recurrenteId, bool activo, CancellationToken ct)
        => AplicarRecurrenteAsync(permitidas => _recurrentes.CambiarActivoAsync(permitidas, recurrenteId, activo, ct), ct);

    public Task<IActionResult> OnPostBorrarRecurrenteAsync(int recurrenteId, CancellationToken ct)
        => AplicarRecurrenteAsync(permitidas => _recurrentes.BorrarAsync(permitidas, recurrenteId, ct), ct);

    /// <summary>Corre la acción con las empresas permitidas y deja su mensaje en el aviso.</summary>
    private async Task<IActionResult> AplicarRecurrenteAsync(
        Func<IReadOnlyList<int>, Task<ResultadoDespacho>> accion, CancellationToken ct)
    {
        try
        {
            // The allowed companies are resolved first and passed to the action. Its result
            // message becomes the notice.
            TempData["Aviso"] = (await accion(await EmpresasPermitidasAsync(ct))).Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and replaced by the generic AvisoFalla. A
            // cancellation propagates unchanged.
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        // The handler redirects whether the action succeeded or failed, so the notice is always
        // shown on a fresh GET.
        return RedirectToPage(RutaVolver());
    }

    /// <summary>False si la empresa no es del usuario o ya no está activa.</summary>
    private async Task<bool> CargarEncabezadoAsync(CancellationToken ct)
    {
        // Checked before the query, so another user's company is never read.
        if (!(await MisEmpresasAsync(ct)).Contains(Id)) return false;
        // No header means the company is inactive or missing, and the method returns false.
        if (await Consulta.EncabezadoClienteAsync(Id, ct) is not { } encabezado) return false;
        Encabezado = encabezado;
        return true;
    }
}
