using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Shared base for report pages. Bound filter properties are raw query input. Filtro() is the
/// checked view of them, in which filters the report does not offer read as "all".
/// </summary>
public abstract class PaginaReporteBase(AppDbContext db) : PageModel
{
    protected AppDbContext Db { get; } = db;

    // Un reporte de periodo mensual trabaja por mes; el resto trabaja por rango de fechas.
    public virtual bool PeriodoMensual => false;

    // Periodo para mostrar: el mes elegido, o el rango de fechas con el que se consultó.
    public string TextoPeriodo => PeriodoMensual ? EtiquetaPeriodoMensual : $"{FechaInicio:dd/MM/yyyy} – {FechaFin:dd/MM/yyyy}";

    /// <summary>
    /// Empty by default. Only reports with PeriodoMensual true show this label, in TextoPeriodo and
    /// the PDF subtitle.
    /// </summary>
    protected virtual string EtiquetaPeriodoMensual => string.Empty;
    [BindProperty(SupportsGet = true)]
    public List<int> EmpresaIds { get; set; } = new();

    /// <summary>
    /// Defaults to the first day of the current month through today, so on the 17th an unfiltered
    /// opening covers days 1 to 17.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime FechaInicio { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [BindProperty(SupportsGet = true)]
    public DateTime FechaFin { get; set; } = DateTime.Today;

    // Los datos se cargan sólo al elegir una consulta (Filtrado), no al entrar al reporte.
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    // Filtros avanzados (cada reporte ofrece los suyos, según Disponibles).
    // Forma de pago: las claves elegidas.
    [BindProperty(SupportsGet = true)]
    public List<string> FormasPago { get; set; } = new();

    // Uso del CFDI: el filtro sin lado (UsosCfdi) y los de cada lado (emitidas y recibidas).
    [BindProperty(SupportsGet = true)]
    public List<string> UsosCfdi { get; set; } = new();

    // Forma de pago excluida (multiselección): sólo las claves concretas (sin la opción “todas”).
    [BindProperty(SupportsGet = true)]
    public List<string> FormasPagoExcluidas { get; set; } = new();

    // Uso del CFDI excluido (multiselección): sólo las claves concretas (sin “todas”).
    [BindProperty(SupportsGet = true)]
    public List<string> UsosCfdiExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidas { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidasExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidas { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidasExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> TiposComprobante { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> TiposComprobanteExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public string? MetodoPago { get; set; }

    // RfcContraparte queda por compatibilidad de entrada (un RFC en la URL dirigida).
    [BindProperty(SupportsGet = true)]
    public string? RfcContraparte { get; set; }

    [BindProperty(SupportsGet = true)]
    public List<string> Contrapartes { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> ContrapartesExcluidas { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public EstatusCfdiFiltro Estatus { get; set; } = EstatusCfdiFiltro.Todos;

    [BindProperty(SupportsGet = true)]
    public ContabilizadoFiltro Contabilizado { get; set; } = ContabilizadoFiltro.Todos;

    // Nombre de la contraparte (búsqueda por texto); se resuelve a RFCs en ResolverContraparteAsync.
    [BindProperty(SupportsGet = true)]
    public string? Contraparte { get; set; }

    // Los RFCs resueltos a partir del nombre de Contraparte.
    private SeleccionLista? _contraparteResuelta;


    public IReadOnlyList<Empresa> Empresas { get; protected set; } = Array.Empty<Empresa>();

    /// <summary>
    /// Built once per page instance and reused by the handler hook and CargarEmpresasAsync.
    /// </summary>
    protected AccesoEmpresas Acceso => _acceso ??= new(Db, UsuarioActual.Id(User));
    private AccesoEmpresas? _acceso;

    // Antes de cada handler: recorta las empresas a las visibles y resuelve la contraparte.
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // Order matters: companies are trimmed first because the counterparty name is resolved
        // against EmpresaIds; resolving earlier would search companies the user may not see.
        EmpresaIds = await RecorteEmpresas.AplicarAsync(context, EmpresaIds, Filtrado, Acceso, HttpContext.RequestAborted);
        await ResolverContraparteAsync(HttpContext.RequestAborted);
        await next();
    }

    // Filtros propios del reporte, aparte de los compartidos: sus parámetros van al
    // final de la URL y cada uno puede traer su chip.
    protected virtual IReadOnlyList<FiltroPropio> FiltrosPropios => Array.Empty<FiltroPropio>();

    /// <summary>
    /// A record, so ConsultaSin drops a custom filter by value: every entry with the same
    /// parameters and chip is left out, not just one instance.
    /// </summary>
    public sealed record FiltroPropio(string Parametros, string? Chip);

    // La URL del filtro con que se consultó (para el vínculo a PDF).
    public string PdfQuery => ConsultaSin(OmitirFiltro.Nada);

    // Lo mismo, pero sin un filtro (p. ej. el de una columna) o sin ciertos lados.
    // Un filtro propio se compara por valor (parámetros y chip).
    protected string ConsultaSin(OmitirFiltro o, FiltroPropio? sinPropio = null)
    {
        // Built from Filtro(), so filters the report does not offer go into the URL as "all".
        var f = Filtro();
        var usos = f.UsosCfdi;
        if (o.HasFlag(OmitirFiltro.UsosEmitidas))
            usos = usos with { Emitidas = SeleccionLista.Todas };
        if (o.HasFlag(OmitirFiltro.UsosRecibidas))
            usos = usos with { Recibidas = SeleccionLista.Todas };

        var partes = new List<string>
        {
            ConsultaUrl.Query(o.HasFlag(OmitirFiltro.Empresas) ? [] : f.EmpresaIds, f.FechaInicio, f.FechaFin),
        };
        // The counterparty name comes from the bound Contraparte property, not from Filtro(), and
        // is dropped together with the Contrapartes flag.
        partes.AddRange(ConsultaUrl.Avanzados(
            metodo: o.HasFlag(OmitirFiltro.Metodo) ? null : f.MetodoPago,
            formas: o.HasFlag(OmitirFiltro.Formas) ? SeleccionLista.Todas : f.FormasPago,
            tipos: o.HasFlag(OmitirFiltro.Tipos) ? SeleccionLista.Todas : f.TiposComprobante,
            contrapartes: o.HasFlag(OmitirFiltro.Contrapartes) ? SeleccionLista.Todas : f.Contrapartes,
            estatus: o.HasFlag(OmitirFiltro.Estatus) ? EstatusCfdiFiltro.Todos : f.Estatus,
            contabilizado: o.HasFlag(OmitirFiltro.Contabilizado) ? ContabilizadoFiltro.Todos : f.Contabilizado,
            usos: usos,
            // Contraparte (nombre) va con el filtro de Contrapartes (el de arriba).
            contraparte: o.HasFlag(OmitirFiltro.Contrapartes) ? null : Contraparte));
        // Entries with empty Parametros are skipped so the join never produces an empty segment
        // between ampersands.
        partes.AddRange(FiltrosPropios.Where(p => p != sinPropio && p.Parametros.Length > 0).Select(p => p.Parametros));
        return string.Join("&", partes);
    }

    /// <summary>
    /// Powers of two so several omissions combine in one value; Nada is zero and removes nothing.
    /// </summary>
    [Flags]
    protected enum OmitirFiltro { Nada = 0, Empresas = 1, Metodo = 2, Formas = 4, Tipos = 8, Contrapartes = 16, Estatus = 32, Contabilizado = 64, UsosEmitidas = 128, UsosRecibidas = 256 }

    // El mensaje amable del listado vacío (null si sí hay algo que mostrar).
    public ListaVaciaModel? ListaVacia { get; private set; }

    // El resumen de lo consultado (chips + aviso de errores), armado tras cargar, por el
    // partial Partes/FiltrosResumen.
    public FiltrosResumenModel FiltrosResumen { get; private set; } = new FiltrosResumenModel([], "dx-filtros", 0, false, "");

    // Arma chips + aviso y mensaje de vacío. Cada chip de filtro lleva la URL de la
    // consulta sin ese filtro (ConsultaSin); quitar la empresa conserva el resto.
    // Un chip trae UrlQuitar null cuando no se puede quitar.
    protected void ComponerResumen(bool hayDatos)
    {
        var chips = ArmarChips();
        // Outside a query (Filtrado false) the removable count is zero. The period chip has no
        // removal URL and is never counted.
        FiltrosResumen = new(chips, "dx-filtros", Filtrado ? chips.Count(c => c.UrlQuitar != null) : 0,
            ErroresFiltro.Count > 0 || Avanzados.AvisoNinguna != null, RutaPagina);
        // When there are filter errors, no empty-list message is set; only the error warning is
        // flagged.
        ListaVacia = hayDatos || ErroresFiltro.Count > 0
            ? null
            : ListasVacias.Reporte(Filtrado, RutaPagina);
    }

    private IReadOnlyList<ChipFiltro> ArmarChips()
    {
        string Ida(OmitirFiltro o, FiltroPropio? p = null) => RutaPagina + "?" + ConsultaSin(o, p);
        var f = Filtro();
        // The period chip always comes first and cannot be removed.
        var chips = new List<ChipFiltro> { new(TextoPeriodo, null) };

        // Duplicate ids count once, so ids 4,4 give a single "Empresa" chip rather than "Empresas:
        // 2".
        var empresas = EmpresaIds.Distinct().ToList();
        if (empresas.Count == 1)
        {
            // Falls back to the numeric id when the company is not in Empresas, for example before
            // CargarEmpresasAsync has filled it.
            var rfc = Empresas.FirstOrDefault(e => e.Id == empresas[0])?.Rfc ?? empresas[0].ToString();
            chips.Add(new("Empresa: " + rfc, Ida(OmitirFiltro.Empresas)));
        }
        else if (empresas.Count > 1)
            chips.Add(new($"Empresas: {empresas.Count}", Ida(OmitirFiltro.Empresas)));

        // The method comes from Filtro(), which keeps only PUE or PPD, so any other bound value
        // shows no chip.
        if (f.MetodoPago is not null) chips.Add(new("Método: " + f.MetodoPago, Ida(OmitirFiltro.Metodo)));
        if (!f.FormasPago.EsTodas) chips.Add(new("Forma de pago: " + SeleccionListaWeb.Describir(f.FormasPago), Ida(OmitirFiltro.Formas)));
        if (!f.TiposComprobante.EsTodas) chips.Add(new("Tipo: " + SeleccionListaWeb.Describir(f.TiposComprobante), Ida(OmitirFiltro.Tipos)));
        // La contraparte pudo venir por nombre: el chip la describe junto con la selección.
        if (!f.Contrapartes.EsTodas || ContraparteFiltro.Hay(Contraparte))
            chips.Add(new("Contraparte: " + ContraparteFiltro.Describir(Contraparte, f.Contrapartes), Ida(OmitirFiltro.Contrapartes)));
        if (!f.UsosCfdi.Emitidas.EsTodas) chips.Add(new("Uso (emitidas): " + SeleccionListaWeb.Describir(f.UsosCfdi.Emitidas), Ida(OmitirFiltro.UsosEmitidas)));
        if (!f.UsosCfdi.Recibidas.EsTodas) chips.Add(new("Uso (recibidas): " + SeleccionListaWeb.Describir(f.UsosCfdi.Recibidas), Ida(OmitirFiltro.UsosRecibidas)));
        if (f.Estatus != EstatusCfdiFiltro.Todos) chips.Add(new(f.Estatus == EstatusCfdiFiltro.Cancelados ? "Cancelados" : "Vigentes y cancelados", Ida(OmitirFiltro.Estatus)));
        if (f.Contabilizado != ContabilizadoFiltro.Todos) chips.Add(new(f.Contabilizado == ContabilizadoFiltro.Si ? "Contabilizados" : "Sin contabilizar", Ida(OmitirFiltro.Contabilizado)));
        // Los filtros propios van al final.
        foreach (var p in FiltrosPropios)
            if (p.Chip is { } texto) chips.Add(new(texto, Ida(OmitirFiltro.Nada, p)));
        return chips;
    }

    // Si el reporte ofrece el filtro.
    private bool Ofrece(FiltrosDisponibles f) => Disponibles.HasFlag(f);

    // Los filtros que ofrece cada reporte.
    public abstract FiltrosDisponibles Disponibles { get; }

    // La ruta de la página del reporte (para los vínculos de los chips).
    public abstract string RutaPagina { get; }

    // Los filtros desde la página, convertidos a los tipos tipados del dominio.
    // Un filtro que el reporte no ofrece se queda como “todos”.
    public FiltroReporte Filtro() => new(EmpresaIds, FechaInicio, FechaFin)
    {
        MetodoPago = Ofrece(FiltrosDisponibles.MetodoPago) && MetodoPago is "PUE" or "PPD" ? MetodoPago : null,
        FormasPago = Ofrece(FiltrosDisponibles.FormaPago) ? SelFormas : SeleccionLista.Todas,
        TiposComprobante = Ofrece(FiltrosDisponibles.TipoComprobante) ? SelTipos : SeleccionLista.Todas,
        Contrapartes = Ofrece(FiltrosDisponibles.RfcContraparte) ? SelContrapartes : SeleccionLista.Todas,
        Estatus = Ofrece(FiltrosDisponibles.Estatus) ? Estatus : EstatusCfdiFiltro.Todos,
        Contabilizado = Ofrece(FiltrosDisponibles.Contabilizado) ? Contabilizado : ContabilizadoFiltro.Todos,
        UsosCfdi = Ofrece(FiltrosDisponibles.UsoCfdi) ? SelUsos : UsosPorSentido.Todas,
    };

    public SeleccionLista SelFormas => SeleccionListaWeb.Formas(FormasPago, FormasPagoExcluidas);
    public UsosPorSentido SelUsos => SeleccionListaWeb.UsosPorLado(UsosEmitidas, UsosEmitidasExcluidos,
        UsosRecibidas, UsosRecibidasExcluidos, UsosCfdi, UsosCfdiExcluidos);
    public SeleccionLista SelTipos => SeleccionListaWeb.Tipos(TiposComprobante, TiposComprobanteExcluidos);
    /// <summary>
    /// Reads the resolved name, so it reflects the name only after ResolverContraparteAsync has run
    /// in this request.
    /// </summary>
    public SeleccionLista SelContrapartes => ContraparteFiltro.Elegir(_contraparteResuelta, Contrapartes, ContrapartesExcluidas, RfcContraparte);

    /// <summary>
    /// A new model on every access, built from the bound status and method values; ComponerResumen
    /// reads its AvisoNinguna.
    /// </summary>
    public FiltrosAvanzadosModel Avanzados => new(
        Disponibles, MetodoPago, SelFormas, SelTipos, SelContrapartes, Estatus, Contabilizado, SelUsos)
    { TextoContraparte = Contraparte };

    // Validación ligera de los filtros del encabezado.
    public List<string> ErroresFiltro { get; } = new();

    public bool FiltrosValidos()
    {
        // Cleared so repeated calls in one request do not stack messages.
        ErroresFiltro.Clear();
        // Binding errors are checked first; the range is compared only when both dates parsed,
        // otherwise the defaults would be compared.
        if (TieneError(nameof(FechaInicio)) || TieneError(nameof(FechaFin)))
            ErroresFiltro.Add("Alguna fecha no es válida; usa el formato AAAA-MM-DD.");
        else if (FechaInicio.Date > FechaFin.Date)
            ErroresFiltro.Add("La fecha inicial no puede ser mayor que la final.");

        // The raw RFC is checked only when the report offers the counterparty filter; a blank
        // value is not an error.
        if (Ofrece(FiltrosDisponibles.RfcContraparte)
            && !string.IsNullOrWhiteSpace(RfcContraparte)
            && !CatalogoSat.EsRfcValido(RfcContraparte))
            ErroresFiltro.Add("El RFC de la contraparte no es válido (12 o 13 letras y números).");

        return ErroresFiltro.Count == 0;
    }

    /// <summary>
    /// ModelState keys match the bound property names.
    /// </summary>
    private bool TieneError(string clave)
        => ModelState.TryGetValue(clave, out var e) && e.Errors.Count > 0;

    // Empresa(s) con las que se abre el reporte (las elegidas o la predeterminada del
    // usuario) y las empresas visibles para el usuario, ordenadas por RFC.
    protected async Task CargarEmpresasAsync(CancellationToken ct)
    {
        var usuario = UsuarioActual.Id(User);
        // May replace EmpresaIds with the user's default company, so the counterparty is resolved
        // again at the end.
        EmpresaIds = await new ServicioEmpresaPredeterminada(Db).ResolverAsync(usuario, EmpresaIds, Filtrado, ct);

        var visibles = await Acceso.EmpresasVisiblesAsync(ct, true);
        // Sorted by RFC for the company picker.
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();
        await ResolverContraparteAsync(ct);
    }

    // Resuelve el nombre de la contraparte a sus RFCs, acotado a las empresas y al período.
    protected async Task ResolverContraparteAsync(CancellationToken ct)
        => _contraparteResuelta = await ContraparteFiltro.ResolverAsync(
            Contraparte, EmpresaIds, FechaInicio, FechaFin,
            new ListaContrapartes(Db), ct);

    // El subtítulo del PDF: RFCs de las empresas, período y filtros aplicados.
    protected async Task<string> SubtituloPdfAsync(CancellationToken ct)
    {
        // Looks up RFCs from the current ids; the helper also receives the ids, used for the
        // subtitle.
        var rfcs = TablasPdfReportes.RfcsParaSubtitulo(await FiltroEmpresas.RfcsAsync(Db, EmpresaIds, ct), EmpresaIds);
        var filtros = TablasPdfReportes.DescribirFiltros(Filtro());
        return PeriodoMensual
            ? TablasPdfReportes.Subtitulo(rfcs, EtiquetaPeriodoMensual, filtros)
            : TablasPdfReportes.Subtitulo(rfcs, FechaInicio, FechaFin, filtros);
    }

    // La respuesta cuando el filtro no valida (BadRequest con los errores).
    protected BadRequestObjectResult FiltrosInvalidos()
        => BadRequest(string.Join(" ", ErroresFiltro));

    // El Excel del listado con su nombre.
    protected FileContentResult ArchivoExcel(byte[] contenido, string nombre)
        => File(contenido, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", nombre);
}
