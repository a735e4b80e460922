using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Exportacion;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.Reportes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Cfdis;

public partial class IndexModel : PageModel
{
    // Opciones del selector «N por página»
    public static readonly int[] OpcionesPorPagina = { 25, 50, 100, 200, 500 };
    /// <summary>
    /// 50 is also in OpcionesPorPagina, so the fallback is a size the selector offers.
    /// </summary>
    public const int PorPaginaPredeterminada = 50;

    // Columnas de la sustitución: cuestan una lectura más por CFDI, así que solo se consultan
    // si se muestran
    private static readonly string[] ClavesSustitucion = { "sustituidoPor", "motivoCancelacion" };
    // Columnas del desglose de impuestos: se calcula solo de los que se pintan
    private static readonly string[] ClavesDesglose =
        { "ivaTrasladadoMxn", "iepsTrasladadoMxn", "isrRetenidoMxn", "ivaRetenidoMxn",
          "tipoRetencion", "tipoIeps", "iepsEstimadoMxn" };
    // Las que además necesitan las partidas del IEPS por concepto
    private static readonly string[] ClavesConceptos = { "tipoIeps", "iepsEstimadoMxn" };
    /// <summary>
    /// Shared by every request as the "no partidas" value. It must never be modified.
    /// </summary>
    private static readonly List<ConceptoIepsHistorial> SinPartidas = new();
    // Órdenes que necesitan la sustitución de cada CFDI
    private static readonly string[] ClavesSustitucionOrden = { "sustituidoPor", "motivoCancelacion" };

    private readonly AppDbContext _db;
    private readonly CargadorDalriren _cargador;
    private readonly DescargaIndividualCfdi _descarga;
    private readonly ReporteContabilizacion _reporteContabilizacion;
    private AccesoEmpresas? _acceso;
    private SeleccionLista? _contraparteResuelta;
    private PreferenciaVista? _preferencia;
    private bool _preferenciaLeida;

    public IndexModel(AppDbContext db, CargadorDalriren cargador, DescargaIndividualCfdi descarga,
        ReporteContabilizacion reporteContabilizacion)
    {
        _db = db;
        _cargador = cargador;
        _descarga = descarga;
        _reporteContabilizacion = reporteContabilizacion;
    }

    /// <summary>
    /// Created once per request on first use.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    // Mira de qué empresa es este CFDI y exige que la sesión tenga acceso a ella.
    // A `null` solo se llega si el id no existe, y entonces la acción responde 404.
    private async Task<int?> ExigirEmpresaDelCfdiAsync(int id, CancellationToken ct)
    {
        int? empresaId = await _db.Cfdis.AsNoTracking()
            .Where(c => c.Id == id)
            .Select(c => (int?)c.EmpresaId)
            .FirstOrDefaultAsync(ct);

        if (empresaId is { } empresa)
            await Acceso.ExigirAsync(empresa, ct);

        return empresaId;
    }

    public IList<CfdiDescargado> Cfdis { get; private set; } = new List<CfdiDescargado>();

    // Un tamaño que no está entre las opciones (un enlace viejo, una URL a mano) cae al
    // predeterminado
    public int TamanoPaginaActual =>
        Array.IndexOf(OpcionesPorPagina, PorPagina) >= 0 ? PorPagina : PorPaginaPredeterminada;

    /// <summary>
    /// First row number shown. Page 3 at 50 per page with 120 results gives 101. With no results it
    /// is 0 rather than 1.
    /// </summary>
    public int MostradosDesde =>
        TotalResultados != 0 ? Math.Clamp((Pagina - 1) * TamanoPaginaActual + 1, 1, TotalResultados) : 0;

    /// <summary>
    /// Last row number shown. Page 3 at 50 per page with 120 results gives 150, clamped to 120.
    /// </summary>
    public int MostradosHasta => Math.Clamp(Pagina * TamanoPaginaActual, 0, TotalResultados);

    [BindProperty(SupportsGet = true)]
    public int PorPagina { get; set; } = PorPaginaPredeterminada;
    [BindProperty(SupportsGet = true)]
    public List<int> EmpresaIds { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)]
    public EstadoCfdi? Estado { get; set; }
    [BindProperty(SupportsGet = true)]
    public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)]
    public DateTime? Hasta { get; set; }
    [BindProperty(SupportsGet = true)]
    public int Pagina { get; set; } = 1;
    [BindProperty(SupportsGet = true)]
    public List<string> FormasPago { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public List<string> UsosCfdi { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public List<string> TiposComprobante { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? MetodoPago { get; set; }
    [BindProperty(SupportsGet = true)]
    public EstatusCfdiFiltro Estatus { get; set; } = EstatusCfdiFiltro.Todos;
    [BindProperty(SupportsGet = true)]
    public List<string> FormasPagoExcluidas { get; set; } = new();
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
    public List<string> TiposComprobanteExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? RfcContraparte { get; set; }
    [BindProperty(SupportsGet = true)]
    public List<string> Contrapartes { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public List<string> ContrapartesExcluidas { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public ContabilizadoFiltro Contabilizado { get; set; } = ContabilizadoFiltro.Todos;
    [BindProperty(SupportsGet = true)]
    public string? Contraparte { get; set; }
    [BindProperty(SupportsGet = true)]
    public SentidoFiltro Sentido { get; set; } = SentidoFiltro.Todos;
    [BindProperty(SupportsGet = true)]
    public ImpuestoIvaFiltro ImpuestoIva { get; set; } = ImpuestoIvaFiltro.Ninguno;
    [BindProperty(SupportsGet = true)]
    public string? Documento { get; set; }

    // Una captura que parece UUID o serie+folio se busca por documento, ignorando el rango
    // de fechas
    private bool BuscaPorDocumento => BusquedaDocumento.Interpretar(Documento).Tipo != TipoBusquedaDocumento.Ninguna;

    public SeleccionLista SelFormas => SeleccionListaWeb.Formas(FormasPago, FormasPagoExcluidas);
    // El uso se elige para emitidas y para recibidas por separado. El lado de un sentido ya
    // filtrado no se pregunta.
    public UsosPorSentido SelUsos
    {
        get
        {
            var elegido = SeleccionListaWeb.UsosPorLado(
                UsosEmitidas, UsosEmitidasExcluidos, UsosRecibidas, UsosRecibidasExcluidos,
                UsosCfdi, UsosCfdiExcluidos);
            return Sentido switch
            {
                SentidoFiltro.Emitidas => elegido with { Recibidas = SeleccionLista.Todas },
                SentidoFiltro.Recibidas => elegido with { Emitidas = SeleccionLista.Todas },
                _ => elegido,
            };
        }
    }
    public SeleccionLista SelTipos => SeleccionListaWeb.Tipos(TiposComprobante, TiposComprobanteExcluidos);
    // La contraparte toma RFC y nombre de dos listas distintas, así que se elige trayendo el
    // nombre de donde vino el RFC
    public SeleccionLista SelContrapartes =>
        ContraparteFiltro.Elegir(_contraparteResuelta, Contrapartes, ContrapartesExcluidas, RfcContraparte);

    public FiltrosAvanzadosModel Avanzados => new FiltrosAvanzadosModel(
            FiltrosDisponibles.MetodoPago | FiltrosDisponibles.FormaPago | FiltrosDisponibles.TipoComprobante
                | FiltrosDisponibles.RfcContraparte | FiltrosDisponibles.Estatus | FiltrosDisponibles.Contabilizado
                | FiltrosDisponibles.UsoCfdi | FiltrosDisponibles.Documento,
            MetodoPago, SelFormas, SelTipos, SelContrapartes, Estatus, ContabilizadoFiltro.Todos, null)
        with
        {
            Contabilizado = Contabilizado,
            UsosCfdi = SelUsos,
            Sentido = Sentido,
            CamposFechas = "Desde,Hasta",
            TextoContraparte = Contraparte,
            TextoDocumento = Documento
        };

    public string? ErrorFiltro { get; private set; }
    public int TotalResultados { get; private set; }
    public int TotalPaginas { get; private set; } = 1;
    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public ColumnasVisibles Columnas { get; private set; } = ColumnasHistorial.Resolver(null, false, false);
    public PolizasPorEmpresa? Polizas { get; private set; }
    public string? AvisoContabilidad { get; private set; }
    public IReadOnlyList<AvisoBaseContable> AvisosContabilidad => Polizas?.Avisos ?? Array.Empty<AvisoBaseContable>();
    public bool MostrarColumnaPoliza { get; private set; }
    public IReadOnlyDictionary<int, InfoSustitucion> Sustituciones { get; private set; }
        = new Dictionary<int, InfoSustitucion>();
    public IReadOnlyDictionary<int, DesgloseImpuestos> Desgloses { get; private set; }
        = new Dictionary<int, DesgloseImpuestos>();
    public ResumenCfdis? Resumen { get; private set; }
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = Array.Empty<TarjetaResumen>();
    public FiltrosResumenModel FiltrosResumen { get; private set; } = new FiltrosResumenModel(Array.Empty<ChipFiltro>(), "dx-filtros", 0, false, "/Cfdis");
    public ListaVaciaModel? ListaVacia { get; private set; }
    public SelectorVistaModel SelectorVista { get; private set; } = null!;
    public OrdenElegido? OrdenActual { get; private set; }
    public string? Aviso { get; private set; }

    // Sin orden guardado, la tabla va por fecha, la más reciente primero
    public OrdenElegido OrdenVisible => OrdenActual ?? new OrdenElegido("fecha", true);

    public string UrlOrdenar(string clave, bool? desc = null)
    {
        var actual = OrdenVisible;
        // Clicking the column already sorted ascending switches it to descending. Any other click,
        // including on a descending column, gives ascending.
        bool descendente = desc ?? (actual.Clave == clave && !actual.Desc);
        return "?handler=Ordenar&orden=" + Uri.EscapeDataString(clave) + "&desc=" + (descendente ? "true" : "false") + "&" + ConsultaBase;
    }

    public string? AriaSort(string clave)
    {
        if (OrdenVisible.Clave != clave)
            return null;
        return OrdenVisible.Desc ? "descending" : "ascending";
    }

    public bool VariasEmpresas { get; private set; }

    /// <summary>
    /// Without dates, the link covers the current month up to today.
    /// </summary>
    public string UrlIva =>
        "/Reportes/Iva?" + Reportes.ConsultaUrl.Query(EmpresaIds,
            Desde ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
            Hasta ?? DateTime.Today, null);

    public async Task OnGetAsync(CancellationToken ct) => await ConsultarAsync(ct);

    // Un PorPagina alterado a mano queda normalizado en lo que se usó de verdad, para que bajar
    // a pedir ese tamaño en la siguiente página sea legible y no deje parámetros huérfanos
    private void NormalizarPorPagina() => PorPagina = TamanoPaginaActual;

    public async Task<IActionResult> OnGetOrdenarAsync(string? orden, bool desc, CancellationToken ct)
    {
        // Without a signed-in user nothing is saved, but the page is still reloaded. An unknown
        // key is stored as null.
        if (UsuarioActual.Id(User) is { } userId)
            await new PreferenciasTablaServicio(_db).GuardarOrdenAsync(
                userId, "Cfdis", OrdenHistorial.Existe(orden) ? orden : null, desc, ct);
        // Back to page 1, because a new order changes which rows each page holds.
        return Redirect("/Cfdis" + UrlPagina(1));
    }

    public bool EsSinAdd(int empresaId) => Empresas.Any(e => e.Id == empresaId && !e.TieneAdd);

    // Reintenta la carga al ADD de un CFDI.
    public async Task<IActionResult> OnPostReintentarAsync(int id, CancellationToken ct)
    {
        // Un id al que la sesión no puede llegar responde lo mismo que uno que no existe
        if (await ExigirEmpresaDelCfdiAsync(id, ct) is not { } empresaId)
            return NotFound();

        // Una empresa que no usa el ADD no se intenta cargar: el aviso tiene que decir
        // eso y NO «el servicio no respondió»
        bool usaAdd = await _db.Empresas.AsNoTracking()
            .AnyAsync(e => e.Id == empresaId && e.GuidEmpresaDalriren != "", ct);

        if (!usaAdd)
        {
            TempData["Aviso"] = "Esta empresa no usa el ADD; el CFDI no se sube.";
            return Redirect("/Cfdis" + UrlPagina(Pagina));
        }

        bool ok = await _cargador.CargarAsync(id, ct);

        TempData["Aviso"] = ok ? "El CFDI se cargó al ADD." : "El reintento falló. Revisa el detalle del error en la tabla.";
        return Redirect("/Cfdis" + UrlPagina(Pagina));
    }

    public async Task<IActionResult> OnPostReintentarTodosAsync(CancellationToken ct)
    {
        // Only the companies this session can reach take part in the bulk retry.
        EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);

        // Los CFDI descargados o con error al subir, de empresas que sí usan el ADD
        List<int> porProcesar = await FiltroEmpresas.PorEmpresas(_db.Cfdis, EmpresaIds)
            .Where(c => c.Estado == EstadoCfdi.ErrorCargaDalriren || c.Estado == EstadoCfdi.Descargado)
            .Where(c => _db.Empresas.Any(e => e.Id == c.EmpresaId && e.GuidEmpresaDalriren != ""))
            .Select(c => c.Id)
            .ToListAsync(ct);
        int recuperados = 0;

        // One upload at a time. A failed upload counts as not recovered, while a cancellation ends
        // the loop and the handler.
        foreach (var id in porProcesar)
        {
            if (await _cargador.CargarAsync(id, ct)) recuperados++;
        }

        TempData["Aviso"] = $"Se reintentaron {porProcesar.Count} CFDI; {recuperados} quedaron cargados.";
        return Redirect("/Cfdis" + UrlPagina(Pagina));
    }

    // Parcial para el visor del historial: todo lo que hace falta para entender un CFDI, leído
    // del XML completo.
    public async Task<IActionResult> OnGetDetalleAsync(int id, CancellationToken ct)
    {
        // The result is not used. A missing id gets the partial with its message rather than a
        // 404.
        await ExigirEmpresaDelCfdiAsync(id, ct);

        var fila = await _db.Cfdis.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, ct);

        if (fila is null)
            return Partial("_DetalleCfdi", new DetalleCfdiModelo(id, null, false, "No se encontró el CFDI o su XML.", null));

        var cancelacion = await CancelacionDetalleAsync(fila, ct);

        try
        {
            var archivo = await _descarga.ObtenerXmlAsync(id, ct);
            if (archivo is null)
                return Partial("_DetalleCfdi", new DetalleCfdiModelo(id, null, fila.EsCancelado, "No se encontró el CFDI o su XML.", cancelacion));

            var completo = CfdiCompletoParser.Parse(archivo.Contenido);
            return Partial("_DetalleCfdi", new DetalleCfdiModelo(id, completo, fila.EsCancelado, null, cancelacion));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Partial("_DetalleCfdi", new DetalleCfdiModelo(id, null, fila.EsCancelado, "No se pudo leer el XML: " + ex.Message, cancelacion));
        }
    }

    // De qué fue cancelado y, si lo sustituye otro, cuál: lo que da contexto a quien abre el
    // detalle de un CFDI cancelado. Si la consulta falla, el detalle se abre igual, sin el
    // folio del sustituto.
    private async Task<CancelacionDetalle> CancelacionDetalleAsync(CfdiDescargado fila, CancellationToken ct)
    {
        InfoSustitucion? info = null;
        try
        {
            var porId = await new ConsultaSustituciones(_db).DeAsync(new[] { fila }, ct);
            porId.TryGetValue(fila.Id, out info);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        return new CancelacionDetalle(
            TextoCancelacion.Frase(fila),
            TextoCancelacion.Motivo(fila, info),
            info ?? InfoSustitucion.Vacia);
    }

    public async Task<IActionResult> OnGetXmlAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDelCfdiAsync(id, ct) is not { })
            return NotFound();

        var archivo = await _descarga.ObtenerXmlAsync(id, ct);
        if (archivo is null)
            return NotFound();

        await RegistrarAsync(id, true, $"XML {archivo.Nombre} descargado por {User.Identity?.Name}.", ct);

        return File(archivo.Contenido, archivo.ContentType, archivo.Nombre);
    }

    public async Task<IActionResult> OnGetPdfAsync(int id, CancellationToken ct)
    {
        if (await ExigirEmpresaDelCfdiAsync(id, ct) is not { })
            return NotFound();

        ArchivoDescarga? archivo;
        try
        {
            archivo = await _descarga.ObtenerPdfAsync(id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un PDF que no se puede hacer no es un 500: se queda registrado en la bitácora
            // y el usuario vuelve a la página con un aviso
            await RegistrarAsync(id, false, $"PDF del CFDI {id} no se pudo generar: {ex.Message}", ct);
            TempData["Aviso"] = "No se pudo generar el PDF de ese CFDI: " + ex.Message;
            return Redirect("/Cfdis" + UrlPagina(Pagina));
        }

        if (archivo is null)
            return NotFound();

        await RegistrarAsync(id, true, $"PDF {archivo.Nombre} descargado por {User.Identity?.Name}.", ct);

        return File(archivo.Contenido, archivo.ContentType, archivo.Nombre);
    }

    // Excel del listado COMPLETO, no de la página: el usuario afina los filtros y se lleva
    // todos los CFDI que coinciden, no los de aquí. Por eso recibe los filtros, no la lista
    // de IDs, y vuelve a correr la consulta entera.
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        await AplicarValoresInicialesAsync(ct);
        await ResolverContraparteAsync(ct);
        var empresas = await Acceso.EmpresasVisiblesAsync(ct, true);
        Empresas = empresas.ToList();

        var (cfdis, polizas, desgloses) = await TodosLosFiltradosAsync(ct);
        // Pólizas que no se pudieron leer son «contabilidad no disponible», no «no aparece
        // en ninguna»: si se contaran, el Excel pondría un «NO» borrado solo por un error
        // de red. Las ya cargadas sí sirven, aunque otra empresa haya fallado.
        bool conPoliza = polizas is not null && polizas.ConError.Count < polizas.PorEmpresa.Count;
        await ResolverColumnasAsync(conPoliza, ct);
        // Solo si el Excel lleva las columnas que cuestan otra lectura por CFDI
        IReadOnlyDictionary<int, InfoSustitucion>? sustituciones = Columnas.Claves.Any(k => ClavesSustitucion.Contains(k))
            ? await new ConsultaSustituciones(_db).DeAsync(cfdis, ct)
            : null;
        // polizas is not null whenever conPoliza is true, which is what the ! relies on.
        var filas = cfdis.Select(c => FilaHistorial.Crear(c,
            conPoliza ? string.Join(", ", polizas!.De(c).Select(p => p.Etiqueta)) : "",
            sustituciones?.GetValueOrDefault(c.Id),
            desgloses.GetValueOrDefault(c.Id))).ToList();
        var excel = GeneradorExcelHistorial.Generar(filas, Columnas.Claves);

        await RegistrarAsync(null, true, $"Excel del historial ({filas.Count} CFDI) descargado por {User.Identity?.Name}.", ct);

        // The file name uses the server's local date.
        return File(excel, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"historial-{DateTime.Today:yyyy-MM-dd}.xlsx");
    }

    private async Task<(List<CfdiDescargado> Cfdis, PolizasPorEmpresa? Polizas, Dictionary<int, DesgloseImpuestos> Desgloses)> TodosLosFiltradosAsync(
        CancellationToken ct)
    {
        // Mismo orden y mismo filtro por póliza que la página que el usuario está viendo: el Excel
        // tiene que salir como la tabla.
        var empresasConsultadas = await EmpresasConsultadasAsync(ct);
        PolizasPorEmpresa? polizas;
        try
        {
            // On failure the Excel is still produced, without the Póliza column and without the
            // Contabilizado filter.
            polizas = await _reporteContabilizacion.LeerPolizasAsync(empresasConsultadas, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            polizas = null;
        }

        var conPoliza = polizas is not null && polizas.ConError.Count < polizas.PorEmpresa.Count;
        var orden = await OrdenGuardadoAsync(conPoliza, ct);
        var enMemoria = orden is not null && OrdenHistorial.EsEnMemoria(orden.Clave);
        var conConceptos = await ConceptosNecesariosAsync(orden, ct);
        var consulta = ConImpuestos(Consulta().Include(c => c.Empresa));

        // In-memory orders load the rows unsorted and are sorted at the end, once the tax
        // breakdowns are available.
        var cfdis = await (enMemoria ? consulta : OrdenHistorial.Aplicar(consulta, orden!)).ToListAsync(ct);

        // The Contabilizado filter applies only when every company's accounting was read, as on
        // the page. With one company failing, the Excel keeps all rows. Companies whose entry is
        // null are dropped under both filter values.
        if (Contabilizado != ContabilizadoFiltro.Todos && polizas is not null && polizas.ConError.Count == 0)
        {
            var incluir = Contabilizado == ContabilizadoFiltro.Si;
            cfdis = cfdis
                .Where(c => polizas.PorEmpresa.TryGetValue(c.EmpresaId, out var deEmpresa)
                    && deEmpresa is not null
                    && deEmpresa.ContainsKey(c.Uuid) == incluir)
                .ToList();
        }

        // Una sola consulta para todo el conjunto, no una por CFDI
        var desgloses = await DesglosesDeConjuntoAsync(consulta, cfdis, conConceptos, ct);

        // Sorting after the Contabilizado filter means only the rows that are kept get sorted.
        if (enMemoria)
            cfdis = await OrdenarEnMemoriaAsync(cfdis, orden!, polizas, desgloses, ct);

        return (cfdis, polizas, desgloses);
    }

    private async Task RegistrarAsync(int? cfdiId, bool exito, string mensaje, CancellationToken ct)
    {
        LogEvento? log = null;
        try
        {
            // The company comes from the CFDI if one is given. Otherwise it is the single selected
            // company when exactly one id above zero was chosen, else null.
            int? empresaId = cfdiId is { } id
                ? await _db.Cfdis.AsNoTracking().Where(c => c.Id == id).Select(c => (int?)c.EmpresaId).FirstOrDefaultAsync(ct)
                : EmpresaIds is { Count: 1 } uno && uno[0] > 0 ? uno[0] : (int?)null;

            log = new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = empresaId,
                CfdiDescargadoId = cfdiId,
                Tipo = TipoEvento.Descarga,
                Exito = exito,
                Mensaje = mensaje
            };

            _db.Logs.Add(log);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // La bitácora de una descarga fallida no puede tapar la descarga fallida
            if (log is not null) _db.Entry(log).State = EntityState.Detached;
        }
    }

    private async Task AplicarValoresInicialesAsync(CancellationToken ct)
    {
        // Una consulta ya filtrada no hereda la empresa predeterminada: se quedan solo las
        // empresas que la sesión puede ver.
        if (Filtrado)
        {
            EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);
            return;
        }

        EmpresaIds = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), EmpresaIds, false, ct);

        EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);

        // Only when both dates are empty: from the first of the current month to today. A single
        // given date is kept as it is.
        if (Desde is null && Hasta is null)
        {
            DateTime hoy = DateTime.Today;
            Desde = new DateTime(hoy.Year, hoy.Month, 1);
            Hasta = hoy;
        }
    }

    private IQueryable<CfdiDescargado> Consulta()
    {
        var q = FiltroEmpresas.PorEmpresas(_db.Cfdis.AsNoTracking(), EmpresaIds);

        // «Todas» incluye los CFDI de cualquier estado; elegir un estado concreto limita al
        // CFDI con ese estado exacto.
        if (Estado != null)
            q = q.Where(c => (int)c.Estado == (int)Estado.Value);

        if (!BuscaPorDocumento)
        {
            if (Desde is { } desde)
                q = q.FlujoDesde(desde.Date);

            if (Hasta is { } hasta)
            {
                // Hasta includes the whole day, so the bound is midnight of the next day,
                // exclusive. On the last representable day AddDays(1) would throw, so
                // DateTime.MaxValue is used instead.
                DateTime proximoDia = hasta.Date < DateTime.MaxValue.Date
                    ? hasta.Date.AddDays(1)
                    : DateTime.MaxValue;
                q = q.FlujoAntesDe(proximoDia);
            }
        }

        var conDocumento = q.PorDocumento(Documento);
        // Any value other than PUE or PPD means no payment-method filter.
        var conMetodoPago = MetodoPago is "PUE" or "PPD" ? MetodoPago : null;
        return conDocumento
            .PorMetodoPago(conMetodoPago)
            .PorFormasPago(SelFormas)
            .PorUsosCfdi(SelUsos)
            .PorTiposComprobante(SelTipos)
            .PorContrapartes(SelContrapartes)
            .PorEstatus(Estatus)
            .PorSentido(Sentido)
            .PorImpuestoIva(ImpuestoIva);
    }

    private async Task ResolverContraparteAsync(CancellationToken ct)
    {
        // Por documento no hay «Desde/Hasta» armándole la franja
        _contraparteResuelta = await ContraparteFiltro.ResolverAsync(
            Contraparte, EmpresaIds, BuscaPorDocumento ? null : Desde, BuscaPorDocumento ? null : Hasta,
            new ListaContrapartes(_db), ct);
    }

    private async Task ConsultarAsync(CancellationToken ct)
    {
        // Normalized first so every URL built later uses the size actually applied.
        NormalizarPorPagina();
        await AplicarValoresInicialesAsync(ct);
        await ResolverContraparteAsync(ct);

        // The invalid RFC only produces this message here.
        ErrorFiltro = !string.IsNullOrWhiteSpace(RfcContraparte) && !CatalogoSat.EsRfcValido(RfcContraparte)
            ? "El RFC de la contraparte no es válido (12 o 13 letras y números); se ignoró."
            : null;
        // Reading TempData consumes the notice left by the handler that redirected here.
        Aviso = TempData["Aviso"] as string;

        var empresas = await Acceso.EmpresasVisiblesAsync(ct, true);
        Empresas = empresas.OrderBy(e => e.Rfc).ToList();
        var empresasConsultadas = await EmpresasConsultadasAsync(ct);

        var consulta = Consulta();
        bool filtroContabilizadoPedido = Contabilizado != ContabilizadoFiltro.Todos;
        // conPoliza is true because the pólizas have not been read yet. If they turn out
        // unavailable, a "poliza" order is dropped below.
        var orden = await OrdenGuardadoAsync(conPoliza: true, ct);
        bool ordenaPorPoliza = orden?.Clave == "poliza";

        // El filtro «solo contabilizados/solo pendientes» necesita las pólizas ANTES de pedir la
        // página: si se aplicara después, la página quedaría incompleta. Por la misma razón,
        // cuando el orden es «por póliza» las pólizas se leen primero: sin saber la póliza de
        // cada CFDI no hay por qué ordenar.
        if (filtroContabilizadoPedido || ordenaPorPoliza)
        {
            try
            {
                Polizas = await _reporteContabilizacion.LeerPolizasAsync(empresasConsultadas, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Polizas = null;
            }
            EstablecerAvisoContabilidad(empresasConsultadas, filtroContabilizadoPedido);

            // Sin a qué póliza pegarse, «Póliza» no manda sobre nada: la vista cae al orden de
            // fábrica.
            if (ordenaPorPoliza && (Polizas is null || Polizas.ConError.Count >= Polizas.PorEmpresa.Count))
                orden = null;

            // The two-step query runs only when no company failed. With some failing, the query
            // falls through to normal paging and the Contabilizado filter is ignored, which
            // EstablecerAvisoContabilidad has already announced.
            if (filtroContabilizadoPedido && Polizas is not null && Polizas.ConError.Count == 0)
            {
                // Set before querying so the sort links and selector show the order actually used.
                OrdenActual = orden;
                await ConsultarConFiltroContabilizadoAsync(consulta, orden, ct);
                ActualizarColumnaPoliza();
                await ComponerAsync(ct);
                return;
            }
        }

        OrdenActual = orden;
        TotalResultados = await consulta.CountAsync(ct);
        // Ceiling division with at least one page. 101 results at 50 per page give (101 + 49) / 50
        // = 3 pages. 0 results give 0, raised to 1.
        TotalPaginas = Math.Max(1, (TotalResultados + TamanoPaginaActual - 1) / TamanoPaginaActual);
        // Has to follow the count. A page past the end (an old link after the filters changed)
        // lands on the last page, and 0 or a negative page becomes 1.
        Pagina = Math.Clamp(Pagina, 1, TotalPaginas);

        if (TotalResultados > 0)
        {
            // Totals cover every matching CFDI, not just the page.
            Resumen = await ResumenHistorial.CalcularAsync(_db, consulta, null, ct);
        }

        // Los órdenes que no traduce la base se aplican en memoria sobre el conjunto entero;
        // luego se carga solo la página.
        if (orden is not null && OrdenHistorial.EsEnMemoria(orden.Clave))
        {
            bool conConceptos = ClavesConceptos.Contains(orden.Clave);
            var todos = conConceptos
                ? await DescargaXML.Core.Reportes.ProyeccionIepsHistorial.CargarCfdisParaOrdenAsync(_db, consulta, ct)
                : await ConImpuestos(consulta.Include(c => c.Empresa)).ToListAsync(ct);
            var desgloses = await DesglosesDeConjuntoAsync(consulta, todos, conConceptos, ct);
            var ordenados = await OrdenarEnMemoriaAsync(todos, orden, Polizas, desgloses, ct);
            // The page is cut after the full in-memory sort. Only those ids are then reloaded.
            var idsPagina = ordenados.Select(c => c.Id)
                .Skip((Pagina - 1) * TamanoPaginaActual).Take(TamanoPaginaActual).ToArray();
            Cfdis = await CargarPaginaAsync(idsPagina, ct);
        }
        else
        {
            Cfdis = await OrdenHistorial.Aplicar(consulta.Include(c => c.Empresa), orden)
                .Skip((Pagina - 1) * TamanoPaginaActual).Take(TamanoPaginaActual).ToListAsync(ct);
        }

        // Sin filtro de contabilidad, las pólizas se leen solo para los CFDI de la página
        if (!filtroContabilizadoPedido && Polizas is null)
        {
            try
            {
                Polizas = await _reporteContabilizacion.LeerPolizasDePaginaAsync(Cfdis, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Polizas = null;
            }
            EstablecerAvisoContabilidad(empresasConsultadas, filtroContabilizadoPedido);
        }

        ActualizarColumnaPoliza();

        await ComponerAsync(ct);
    }

    // Ordena en memoria; la sustitución solo se consulta si el orden la pide
    private async Task<List<CfdiDescargado>> OrdenarEnMemoriaAsync(List<CfdiDescargado> lista,
        OrdenElegido orden, PolizasPorEmpresa? polizas, IReadOnlyDictionary<int, DesgloseImpuestos> desgloses,
        CancellationToken ct)
    {
        // The substitution read happens only when the order key needs it.
        IReadOnlyDictionary<int, InfoSustitucion>? sustituciones = ClavesSustitucionOrden.Contains(orden.Clave)
            ? await new ConsultaSustituciones(_db).DeAsync(lista, ct)
            : null;
        // La póliza de cada CFDI, para la opción «Póliza»; null si no hay pólizas
        // que leer
        Func<DescargaXML.Core.Dominio.CfdiDescargado, string?>? poliza = orden.Clave == "poliza" && polizas is not null
            ? c => string.Join(", ", polizas.De(c).Select(p => p.Etiqueta))
            : null;
        return OrdenHistorial.OrdenarEnMemoria(lista, orden, poliza, sustituciones, desgloses);
    }

    private static IQueryable<CfdiDescargado> ConImpuestos(IQueryable<CfdiDescargado> consulta)
        => consulta.Include(c => c.Impuestos);

    // Los impuestos se leen por lista de CFDI, no uno a uno
    private async Task<Dictionary<int, DesgloseImpuestos>> DesglosesDeAsync(
        IReadOnlyList<CfdiDescargado> cfdis, bool conConceptos, CancellationToken ct)
    {
        // No ids means no query at all.
        if (cfdis.Count == 0) return new Dictionary<int, DesgloseImpuestos>();

        var ids = cfdis.Select(c => c.Id).ToList();
        // Todos los impuestos de todos los CFDI en una consulta, no uno por CFDI
        var impuestos = await _db.CfdiImpuestos.AsNoTracking().Where(i => ids.Contains(i.CfdiDescargadoId)).ToListAsync(ct);
        var porCfdi = impuestos.ToLookup(i => i.CfdiDescargadoId);

        // La misma proyección que el detalle del CFDI y la página de IVA. Una consulta por
        // lista de CFDI, no uno por uno.
        Dictionary<int, List<ConceptoIepsHistorial>>? partidas = conConceptos
            ? await ProyeccionIepsHistorial.CargarAsync(_db,
                _db.Cfdis.AsNoTracking()
                    .Where(c => ids.Contains(c.Id))
                    .Select(c => c.Id), ct)
            : null;

        // A lookup indexed by a missing key yields an empty sequence, so a CFDI with no tax rows
        // gets an empty list, not an exception.
        return cfdis.ToDictionary(c => c.Id,
            c => DesgloseImpuestosHistorial.Calcular(c, porCfdi[c.Id], partidas?.GetValueOrDefault(c.Id) ?? SinPartidas));
    }

    // Desglose de un conjunto ya cargado con sus impuestos
    private async Task<Dictionary<int, DesgloseImpuestos>> DesglosesDeConjuntoAsync(
        IQueryable<CfdiDescargado> conjunto, IReadOnlyList<CfdiDescargado> cfdis, bool conConceptos,
        CancellationToken ct)
    {
        // Only types I, E, T and P get their IEPS partidas. The rest are computed with the empty
        // shared list.
        Dictionary<int, List<ConceptoIepsHistorial>>? partidas = conConceptos
            ? await ProyeccionIepsHistorial.CargarAsync(_db,
                conjunto.Where(c => c.TipoComprobante == "I" || c.TipoComprobante == "E" || c.TipoComprobante == "T" || c.TipoComprobante == "P")
                    .Select(c => c.Id),
                ct)
            : null;
        // Uses c.Impuestos as loaded on each CFDI, so callers must have included Impuestos in the
        // query that produced them.
        return cfdis.ToDictionary(c => c.Id,
            c => DesgloseImpuestosHistorial.Calcular(c, c.Impuestos, partidas?.GetValueOrDefault(c.Id) ?? SinPartidas));
    }

    private async Task<OrdenElegido?> OrdenGuardadoAsync(bool conPoliza, CancellationToken ct)
    {
        var preferencia = await PreferenciaAsync(ct);
        var orden = preferencia?.Orden;
        // A saved key that no longer exists is treated as no saved order.
        if (orden is null || !OrdenHistorial.Existe(orden)) return null;

        var tabla = ColumnasHistorial.Resolver(preferencia, HayVariasEmpresas(), conPoliza);
        // A saved order counts only if its column is shown in the resolved table. Ordering by a
        // hidden column falls back to the default order.
        return tabla.Muestra(orden) ? new OrdenElegido(orden, preferencia!.OrdenDesc) : null;
    }

    // Se lee una sola vez: el Excel y la página vuelven a resolver columnas sobre lo mismo
    private async Task<PreferenciaVista?> PreferenciaAsync(CancellationToken ct)
    {
        // The flag is separate because a null preference is a valid result and must also be
        // cached.
        if (!_preferenciaLeida)
        {
            _preferencia = await new PreferenciasTablaServicio(_db)
                .LeerAsync(UsuarioActual.Id(User), "Cfdis", ct);
            _preferenciaLeida = true;
        }
        return _preferencia;
    }

    // Con varias empresas tildadas el historial es multiempresa
    private bool HayVariasEmpresas() =>
        EmpresaIds.Count != 0
            ? EmpresaIds.Distinct().Count() > 1
            : Empresas.Count > 1;

    private void EstablecerAvisoContabilidad(IReadOnlyList<Empresa> empresasConsultadas, bool filtroContabilizadoPedido)
    {
        // Does nothing when every company was read. When Polizas is null, all consulted companies
        // are named.
        if (Polizas is null || Polizas.ConError.Count > 0)
        {
            var conError = Polizas?.ConError.Select(e => e.Rfc).ToList() ?? empresasConsultadas.Select(e => e.Rfc).ToList();
            AvisoContabilidad = filtroContabilizadoPedido
                ? $"No se pudo leer la contabilidad ({string.Join(", ", conError)}); el filtro Contabilizado se ignoró."
                : $"No se pudo leer la contabilidad ({string.Join(", ", conError)}); la columna Póliza no está disponible para esas empresas.";
        }
    }

    private void ActualizarColumnaPoliza()
        => MostrarColumnaPoliza = Polizas is not null && Polizas.ConError.Count < Polizas.PorEmpresa.Count;

    // Consulta en dos pasos: las pólizas ya están en 'Polizas' y son las que filtran. Paginar
    // sobre la consulta sin filtrar y filtrar después dejaba la página incompleta.
    private async Task ConsultarConFiltroContabilizadoAsync(IQueryable<CfdiDescargado> consulta,
        OrdenElegido? orden, CancellationToken ct)
    {
        // Companies with a null entry have no accounting to compare against, so their CFDI are
        // left out under both filter values. The lookups below index PorEmpresa by EmpresaId and
        // rely on this: every row reaching them belongs to a company in conBase.
        var conBase = Polizas!.PorEmpresa
            .Where(kv => kv.Value is not null)
            .Select(kv => kv.Key)
            .ToHashSet();
        var incluir = Contabilizado == ContabilizadoFiltro.Si;

        var cfdisContables = consulta.Where(c => conBase.Contains(c.EmpresaId));

        int[] visibles;
        if (orden is not null && OrdenHistorial.EsEnMemoria(orden.Clave))
        {
            bool conConceptos = ClavesConceptos.Contains(orden.Clave);
            var todos = conConceptos
                ? await ProyeccionIepsHistorial.CargarCfdisParaOrdenAsync(_db, cfdisContables, ct)
                : await ConImpuestos(cfdisContables.Include(c => c.Empresa)).ToListAsync(ct);
            var filtrados = todos
                .Where(c => Polizas!.PorEmpresa[c.EmpresaId].ContainsKey(c.Uuid) == incluir)
                .ToList();
            var desgloses = await DesglosesDeConjuntoAsync(cfdisContables, filtrados, conConceptos, ct);
            var ordenados = await OrdenarEnMemoriaAsync(filtrados, orden, Polizas, desgloses, ct);
            visibles = ordenados.Select(c => c.Id).ToArray();
        }
        else
        {
            // Only the id, company and UUID are projected, since the whole filtered list is
            // brought into memory to filter by póliza.
            var filas = await OrdenHistorial.Aplicar(cfdisContables, orden!)
                .Select(c => new { c.Id, c.EmpresaId, c.Uuid })
                .ToListAsync(ct);
            visibles = filas
                .Where(c => Polizas!.PorEmpresa[c.EmpresaId].ContainsKey(c.Uuid) == incluir)
                .Select(c => c.Id)
                .ToArray();
        }

        // Counted after the póliza filter, so totals and paging match the rows shown.
        TotalResultados = visibles.Length;
        TotalPaginas = Math.Max(1, (TotalResultados + TamanoPaginaActual - 1) / TamanoPaginaActual);
        Pagina = Math.Clamp(Pagina, 1, TotalPaginas);

        var idsPagina = visibles
            .Skip((Pagina - 1) * TamanoPaginaActual)
            .Take(TamanoPaginaActual)
            .ToArray();

        if (TotalResultados > 0)
        {
            var enConjunto = new HashSet<int>(visibles);
            // The summary is limited to the visible ids through the predicate, which the HashSet
            // makes cheap per row.
            Resumen = await ResumenHistorial.CalcularAsync(_db,
                consulta.Where(c => conBase.Contains(c.EmpresaId)), enConjunto.Contains, ct);
        }

        Cfdis = await CargarPaginaAsync(idsPagina, ct);
    }

    private async Task ResolverColumnasAsync(bool conPoliza, CancellationToken ct)
    {
        VariasEmpresas = HayVariasEmpresas();
        var preferencia = await PreferenciaAsync(ct);
        Columnas = ColumnasHistorial.Resolver(preferencia, VariasEmpresas, conPoliza);

        var cuales = ColumnasHistorial.Catalogo.Columnas.Select(c => c.Clave)
            .Where(k => conPoliza || k != "poliza")
            .Where(k => !ColumnasHistorial.Catalogo.NoConfigurables.Contains(k)).ToList();

        var orden = new OrdenSelectorModel(OrdenVisible.Clave, OrdenVisible.Desc,
            preferencia?.Orden is not null, Columnas.Columnas, (k, d) => UrlOrdenar(k, d));

        SelectorVista = new SelectorVistaModel(ColumnasHistorial.Catalogo, Columnas, cuales,
            Request.Path.HasValue ? Request.Path.Value + Request.QueryString.ToString() : "/Cfdis",
            orden, "/Cfdis" + UrlPagina(1));
    }

    // Lo que se pinta que necesita una lectura aparte: la sustitución de cada CFDI cancelado
    // y el desglose de impuestos de cada uno, solo cuando esas columnas se muestran.
    private async Task ComponerAsync(CancellationToken ct)
    {
        await ResolverColumnasAsync(MostrarColumnaPoliza, ct);
        // Neither extra read runs for an empty page.
        if (Cfdis.Count > 0 && Columnas.Claves.Any(k => ClavesSustitucion.Contains(k)))
            Sustituciones = await new ConsultaSustituciones(_db).DeAsync(Cfdis.ToList(), ct);
        if (Cfdis.Count > 0 && Columnas.Claves.Any(k => ClavesDesglose.Contains(k)))
            Desgloses = await DesglosesDeAsync(Cfdis.ToList(), NecesitaConceptos(Columnas.Claves), ct);

        // Card links drop Estado and Estatus so that the extra parameters each card appends set
        // those filters.
        IReadOnlyList<TarjetaResumen> tarjetas = Resumen is { } resumen
            ? TarjetasHistorial.Armar(resumen, extra => "/Cfdis?" + ConsultaSin(
                    Omitir.Estado | Omitir.Estatus) + "&" + extra, UrlIva)
            : Array.Empty<TarjetaResumen>();
        Tarjetas = tarjetas;

        IReadOnlyList<ChipFiltro> chips = ArmarChips();
        // Removable filters are counted only on a filtered query.
        FiltrosResumen = new FiltrosResumenModel(chips, "dx-filtros",
            Filtrado ? chips.Count(c => c.UrlQuitar is not null) : 0,
            ErrorFiltro is not null || Avanzados.AvisoNinguna is not null, "/Cfdis");

        // A filtered query with no results suggests loosening the filters. A first visit with none
        // points to the download status.
        ListaVacia = TotalResultados > 0
            ? null
            : Filtrado
                ? new ListaVaciaModel("Ningún CFDI coincide con estos filtros", "Quita algún filtro o amplía el periodo.","Quitar filtros", "/Cfdis")
                : new ListaVaciaModel("Aún no hay CFDI de este periodo", "La descarga del SAT corre cada noche; revisa el estado de las descargas.", "Ver descargas", "/DescargasSat");
    }

    // La consulta tal como la dejaron los filtros —periodo, método de pago, empresas, documento—,
    // sin la columna que esté ordenando ni la página: UrlOrdenar/UrlPagina le cuelgan lo suyo encima.
    public string ConsultaBase => ConsultaSin(Omitir.Nada);

    private string ConsultaSin(Omitir o)
    {
        // Filtrado=true is always written so that following a link does not reapply the default
        // company and period. PorPagina appears only when it differs from the default.
        var q = new List<string> { "Filtrado=true" };
        if (TamanoPaginaActual != PorPaginaPredeterminada)
            q.Add($"PorPagina={TamanoPaginaActual}");

        if (!o.HasFlag(Omitir.Empresas))
            q.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));

        if (Estado is { } estado && !o.HasFlag(Omitir.Estado))
            q.Add($"Estado={estado}");

        // Dates are always kept, because the period chip has no removal link. The invariant
        // culture keeps the format independent of the server's culture.
        if (Desde is { } desde)
            q.Add("Desde=" + desde.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        if (Hasta is { } hasta)
            q.Add("Hasta=" + hasta.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        // Text that does not read as a UUID or serie+folio is left out of the URL.
        if (BuscaPorDocumento && !o.HasFlag(Omitir.Documento))
            q.Add("Documento=" + Uri.EscapeDataString(Documento!.Trim()));

        if (Sentido != SentidoFiltro.Todos && !o.HasFlag(Omitir.Sentido))
            q.Add($"Sentido={Sentido}");

        if (ImpuestoIva != ImpuestoIvaFiltro.Ninguno && !o.HasFlag(Omitir.Impuesto))
            q.Add($"ImpuestoIva={ImpuestoIva}");

        // Los usos se quitan por lado: cada lado arma su propio chip.
        var usos = SelUsos;
        if (o.HasFlag(Omitir.UsosEmitidas)) usos = usos with { Emitidas = SeleccionLista.Todas };
        if (o.HasFlag(Omitir.UsosRecibidas)) usos = usos with { Recibidas = SeleccionLista.Todas };

        q.AddRange(Reportes.ConsultaUrl.Avanzados(
            o.HasFlag(Omitir.Metodo) ? null : MetodoPago,
            o.HasFlag(Omitir.Formas) ? SeleccionLista.Todas : SelFormas,
            o.HasFlag(Omitir.Tipos) ? SeleccionLista.Todas : SelTipos,
            o.HasFlag(Omitir.Contrapartes) ? SeleccionLista.Todas : SelContrapartes,
            o.HasFlag(Omitir.Estatus) ? EstatusCfdiFiltro.Todos : Estatus,
            o.HasFlag(Omitir.Contabilizado) ? ContabilizadoFiltro.Todos : Contabilizado,
            usos,
            o.HasFlag(Omitir.Contrapartes) ? null : Contraparte));

        return string.Join("&", q);
    }

    /// <summary>
    /// Values are distinct powers of two so several can be combined in one argument.
    /// </summary>
    [Flags]
    private enum Omitir
    {
        Nada = 0,
        Empresas = 1, Estado = 2, Sentido = 4, Metodo = 8,
        Formas = 16, Tipos = 32, Contrapartes = 64,
        Estatus = 128, Contabilizado = 256, UsosEmitidas = 512, UsosRecibidas = 1024,
        Impuesto = 2048, Documento = 4096,
    }

    public string UrlPagina(int pagina) => "?" +
        string.Join("&", new[] { ConsultaBase, $"Pagina={pagina}" }.Where(x => x.Length > 0));

    // Filtros en forma de chip para el resumen: cada uno quita solo ese filtro y deja el
    // resto. El periodo no se quita.
    private IReadOnlyList<ChipFiltro> ArmarChips()
    {
        var chips = new List<ChipFiltro>();

        // Removal links carry no Pagina, so removing a filter returns to the first page.
        string an(Omitir o) => "/Cfdis?" + ConsultaSin(o);

        if (BuscaPorDocumento)
            chips.Add(new ChipFiltro("Documento: " + Documento!.Trim(), an(Omitir.Documento)));
        else if (Desde is { } d && Hasta is { } h)
            chips.Add(new ChipFiltro($"{d:dd/MM/yyyy} – {h:dd/MM/yyyy}", null));
        else if (Desde is { } soloDesde)
            chips.Add(new ChipFiltro($"Desde {soloDesde:dd/MM/yyyy}", null));
        else if (Hasta is { } soloHasta)
            chips.Add(new ChipFiltro($"Hasta {soloHasta:dd/MM/yyyy}", null));

        var empresas = EmpresaIds.Distinct().ToList();
        // Falls back to the id when the company is not among the visible ones.
        if (empresas.Count == 1)
            chips.Add(new ChipFiltro("Empresa: " + (Empresas.FirstOrDefault(e => e.Id == empresas[0])?.Rfc ?? empresas[0].ToString()), an(Omitir.Empresas)));
        else if (empresas.Count > 1)
            chips.Add(new ChipFiltro($"Empresas: {empresas.Count}", an(Omitir.Empresas)));

        if (Estado is { } estado)
            chips.Add(new ChipFiltro("Estado: " + EtiquetaEstado(estado), an(Omitir.Estado)));

        if (Sentido != SentidoFiltro.Todos)
            chips.Add(new ChipFiltro(Sentido == SentidoFiltro.Emitidas ? "Emitidas" : "Recibidas", an(Omitir.Sentido)));

        if (MetodoPago is "PUE" or "PPD")
            chips.Add(new ChipFiltro("Método: " + MetodoPago, an(Omitir.Metodo)));

        if (!SelFormas.EsTodas)
            chips.Add(new ChipFiltro("Forma de pago: " + SeleccionListaWeb.Describir(SelFormas), an(Omitir.Formas)));
        if (!SelTipos.EsTodas)
            chips.Add(new ChipFiltro("Tipo: " + SeleccionListaWeb.Describir(SelTipos), an(Omitir.Tipos)));
        if (!SelContrapartes.EsTodas || ContraparteFiltro.Hay(Contraparte))
            chips.Add(new ChipFiltro($"Contraparte: {ContraparteFiltro.Describir(Contraparte, SelContrapartes)}", an(Omitir.Contrapartes)));
        if (!SelUsos.Emitidas.EsTodas)
            chips.Add(new ChipFiltro("Uso (emitidas): " + SeleccionListaWeb.Describir(SelUsos.Emitidas), an(Omitir.UsosEmitidas)));
        if (!SelUsos.Recibidas.EsTodas)
            chips.Add(new ChipFiltro("Uso (recibidas): " + SeleccionListaWeb.Describir(SelUsos.Recibidas), an(Omitir.UsosRecibidas)));

        if (Estatus != EstatusCfdiFiltro.Todos)
            chips.Add(new ChipFiltro(Estatus == EstatusCfdiFiltro.Cancelados ? "Cancelados" : "Vigentes", an(Omitir.Estatus)));
        if (Contabilizado != ContabilizadoFiltro.Todos)
            chips.Add(new ChipFiltro(Contabilizado == ContabilizadoFiltro.Si ? "Contabilizados" : "Sin contabilizar", an(Omitir.Contabilizado)));
        if (ImpuestoIva != ImpuestoIvaFiltro.Ninguno)
            chips.Add(new ChipFiltro($"{FiltrosImpuestoIva.Describir(ImpuestoIva)} del reporte de IVA", an(Omitir.Impuesto)));

        return chips;
    }

    /// <summary>
    /// Any state not listed shows its enum name.
    /// </summary>
    public static string EtiquetaEstado(EstadoCfdi e) => e switch
    {
        EstadoCfdi.Conocido => "Detectado",
        EstadoCfdi.Descargado => "Descargado",
        EstadoCfdi.CargadoDalriren => "Cargado en el ADD",
        EstadoCfdi.ErrorDescarga => "Error al descargar",
        EstadoCfdi.ErrorCargaDalriren => "Error al subir al ADD",
        _ => e.ToString(),
    };

    // Si el orden o las columnas visibles piden el IEPS por concepto
    private async Task<bool> ConceptosNecesariosAsync(OrdenElegido? orden, CancellationToken ct)
    {
        // An order needing partidas decides without reading the preferences. No order means the
        // empty key, which matches none.
        if (ClavesConceptos.Contains(orden?.Clave ?? "")) return true;
        var preferencia = await PreferenciaAsync(ct);
        var tabla = ColumnasHistorial.Resolver(preferencia, HayVariasEmpresas(), false);
        return NecesitaConceptos(tabla.Claves);
    }
}
