/*
 * Serves the monthly VAT determination screen for one company and the actions taken from it. A GET
 * loads the month's determination, then loads extra data only for the tab being shown: the annual
 * factor proposal, late arrivals, import pedimentos and their distribution, or the DIOT. The
 * filter values bound from the query string are rebuilt into filter objects each time they are
 * read. Those objects decide both what the lists show and which rows a bulk change touches. Every
 * POST handler runs through Protegido, which checks access, runs the action and answers with JSON
 * for fetch calls or with a message and a redirect built by Consulta. Two GET handlers export the
 * DIOT text file and the Excel workbook.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Impuestos.Diot;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using LadoIva = DescargaXML.Core.Impuestos.Iva.LadoIva;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// The primary constructor receives the services and each one is copied into a readonly field
/// below; the only other state is the lazily built access object and the bound properties.
/// </summary>
public class DeterminacionIvaModel(AppDbContext db, ServicioDeterminacionIva determinacion, ServicioFactorAnualIva factor, ServicioDecisionesIva decisiones,
    ServicioCierreIva cierre, TimeProvider reloj, ServicioDiot diot, ServicioTercerosDiot terceros, ServicioPedimentosIva pedimentos,
    ServicioRepartoImportacion reparto) : PageModel
{
    /// <summary>
    /// These values are what Pestana is compared against. NormalizarPeriodo replaces any other
    /// value with the summary tab, so the view and the handlers only ever see one of these six.
    /// </summary>
    public const string PestanaResumen = "resumen";
    public const string PestanaEmitidos = "emitidos";
    public const string PestanaRecibidos = "recibidos";
    public const string PestanaNotas = "notas";
    public const string PestanaImportacion = "importacion";
    public const string PestanaDiot = "diot";

    private readonly AppDbContext _db = db;
    private readonly ServicioDeterminacionIva _determinacion = determinacion;
    private readonly ServicioFactorAnualIva _factor = factor;
    private readonly ServicioDecisionesIva _decisiones = decisiones;
    private readonly ServicioCierreIva _cierre = cierre;
    private readonly TimeProvider _reloj = reloj;
    private readonly ServicioDiot _diot = diot;
    private readonly ServicioTercerosDiot _terceros = terceros;
    private readonly ServicioPedimentosIva _pedimentos = pedimentos;
    private readonly ServicioRepartoImportacion _reparto = reparto;
    /// <summary>
    /// Stays null until Acceso is first read, then holds the same instance for the rest of this
    /// model instance.
    /// </summary>
    private AccesoEmpresas? _acceso;

    /// <summary>
    /// Indexed by month minus one; OnPostMoverPedimentoAsync uses it to name the destination month
    /// in its confirmation.
    /// </summary>
    public static readonly string[] Meses =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"
    ];

    /// <summary>
    /// Builds the access checker on first use with the current user's id and reuses it, so
    /// ExigirAsync and EsAdministradorAsync share one instance per request.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ?? (_acceso = new AccesoEmpresas(_db, UsuarioActual.Id(User)));
    /// <summary>
    /// Unlike Acceso, a new applier is created on every read; each handler reads it only once.
    /// </summary>
    private AplicadorDecisionesIva Aplicador => new(_db, _decisiones);

    /// <summary>
    /// Zero means no company was chosen; OnGetAsync then falls back to the user's default company,
    /// then to the first visible one.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int EmpresaId { get; set; }
    /// <summary>
    /// Anio and Mes are trusted only inside the ranges that NormalizarPeriodo checks; outside them
    /// both are replaced by the previous month.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Anio { get; set; }
    [BindProperty(SupportsGet = true)] public int Mes { get; set; }
    [BindProperty(SupportsGet = true)] public string Pestana { get; set; } = PestanaResumen;
    /// <summary>
    /// Each filter comes as a pair of lists, included and excluded values, which Filtros and
    /// FiltrosImportacion merge into one selection.
    /// </summary>
    [BindProperty(SupportsGet = true)] public List<string> Tipos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> TiposExcluidos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Formas { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> FormasExcluidas { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Contrapartes { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> ContrapartesExcluidas { get; set; } = [];
    /// <summary>Lo que se escribió donde dice Contraparte. Es un texto libre, no una selección, así que viaja aparte.</summary>
    [BindProperty(SupportsGet = true)] public string? Contraparte { get; set; }
    [BindProperty(SupportsGet = true)] public List<string> Metodos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> MetodosExcluidos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Etiquetas { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> EtiquetasExcluidas { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Sugerencias { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> SugerenciasExcluidas { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Lados { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> LadosExcluidos { get; set; } = [];
    /// <summary>
    /// A null bound means that side of the amount range is open; Consulta writes them back with the
    /// invariant culture.
    /// </summary>
    [BindProperty(SupportsGet = true)] public decimal? ImporteMin { get; set; }
    [BindProperty(SupportsGet = true)] public decimal? ImporteMax { get; set; }
    [BindProperty(SupportsGet = true)] public string? Texto { get; set; }

    /// <summary>
    /// These pairs only feed FiltrosImportacion for the import tab, although Consulta carries them
    /// on every filtered link.
    /// </summary>
    [BindProperty(SupportsGet = true)] public List<string> Conceptos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> ConceptosExcluidos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Entra { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> EntraExcluidos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Destinos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> DestinosExcluidos { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> Origenes { get; set; } = [];
    [BindProperty(SupportsGet = true)] public List<string> OrigenesExcluidos { get; set; } = [];

    /// <summary>
    /// Everything from here down is output: OnGetAsync fills it in, and the handlers fill only what
    /// they need.
    /// </summary>
    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public Empresa? Empresa { get; private set; }
    public bool SinEmpresas { get; private set; }
    public DeterminacionMes? Determinacion { get; private set; }
    /// <summary>
    /// False both for an open month and when no determination was loaded.
    /// </summary>
    public bool Cerrado => Determinacion?.Cerrado == true;
    public ResultadoDeterminacion? Resultado => Determinacion?.Resultado;
    public ConfiguracionIva? Configuracion { get; private set; }
    public FactorAnualPropuesto? FactorPropuesto { get; private set; }
    public bool DevolucionPedida { get; private set; }
    public bool EsAdministrador { get; private set; }
    public string? Aviso { get; private set; }
    public string? AvisoReparto { get; private set; }
    public DiotMes? Diot { get; private set; }
    /// <summary>
    /// Shown when the determination reports SinResultado, so the page shows a notice instead of
    /// zeros.
    /// </summary>
    public const string AvisoResultadoNoDisponible = "El resultado de este cierre todavía no está disponible; vuelve en unos minutos.";

    /// <summary>Los cancelados del mes del lado que se ve. Va vacía fuera de Emitidos/Recibidos.</summary>
    public IReadOnlyList<RenglonIvaCfdi> CanceladosDelLado { get; private set; } = [];

    /// <summary>
    /// Only the received tab maps to Recibido; every other tab, summary and notes included,
    /// resolves to Emitido.
    /// </summary>
    public LadoIva LadoActual => Pestana == PestanaRecibidos ? LadoIva.Recibido : LadoIva.Emitido;

    /// <summary>
    /// Keeps only general-origin rows of the current side; import rows are left to
    /// RenglonesImportacion. It is recomputed on each read and is empty while there is no result.
    /// </summary>
    public IReadOnlyList<RenglonCalculado> RenglonesDelLado => Resultado is null ? []
        : [.. Resultado.Renglones.Where(r => r.Renglon.Lado == LadoActual && r.Renglon.Origen == OrigenRenglonIva.General)];

    /// <summary>
    /// Import rows are taken from both sides, since their filter has no side.
    /// </summary>
    public IReadOnlyList<RenglonCalculado> RenglonesImportacion => Resultado?.Renglones.Where(r => r.Renglon.Origen == OrigenRenglonIva.Importacion).ToList() ?? [];

    /// <summary>Los filtros de la pestaña de importación: concepto, si entra, destino, origen y el texto libre.</summary>
    public FiltrosImportacionIva FiltrosImportacion => new(
        SeleccionLista.De(Conceptos, ConceptosExcluidos),
        SeleccionLista.De(Entra, EntraExcluidos),
        SeleccionLista.De(Destinos, DestinosExcluidos),
        SeleccionLista.De(Origenes, OrigenesExcluidos), Texto);

    /// <summary>
    /// The filtered lists below rebuild the filters and rerun them on every read, so they always
    /// reflect the bound values at that moment.
    /// </summary>
    public IReadOnlyList<RenglonCalculado> RenglonesImportacionFiltrados => [.. FiltrosImportacion.Aplicar(RenglonesImportacion)];
    public IReadOnlyList<RenglonCalculado> RenglonesFiltrados => [.. Filtros.Aplicar(RenglonesDelLado)];
    /// <summary>Los cancelados del lado que pasan los filtros.</summary>
    public IReadOnlyList<RenglonIvaCfdi> CanceladosFiltrados => [.. Filtros.AplicarCancelados(CanceladosDelLado)];
    /// <summary>
    /// Notes come from the determination, not from Resultado, so they are empty only when
    /// Determinacion itself is null.
    /// </summary>
    public IReadOnlyList<NotaPpdAnalizada> NotasFiltradas => Determinacion is null ? [] : [.. Filtros.AplicarNotas(Determinacion.NotasPpd)];

    /// <summary>Si se escribió una contraparte, decide el texto libre; si no, la selección de la lista.</summary>
    public SeleccionLista SelContrapartes => ContraparteFiltro.Hay(Contraparte)
        ? ResolutorContraparte.Resolver(this.Contraparte,
            OpcionesContraparteTexto().Where(o => o.Valor != "SIN").Select(o => (o.Valor, o.Texto)))
        : SeleccionLista.De(Contrapartes, ContrapartesExcluidas);

    /// <summary>
    /// Builds the counterparty options from both the calculated rows and the PPD notes, so a
    /// counterparty that appears only in a note can still be chosen.
    /// </summary>
    private IReadOnlyList<OpcionLista> OpcionesContraparteTexto()
    {
        // Either source falls back to empty when nothing was loaded, so the options are empty
        // instead of failing.
        var renglones = Resultado?.Renglones.Select(x => x.Renglon) ?? [];
        var notas = Determinacion?.NotasPpd.Select(x => x.Nota) ?? [];
        return FiltrosDeterminacionIva.OpcionesContrapartes([.. renglones, .. notas]);
    }

    /// <summary>Las contrapartes posibles, cada una con su valor y su nombre, para el buscador del navegador.</summary>
    public string OpcionesContraparteJson
        => BuscadorContraparteModel.Serializar(OpcionesContraparteTexto()
            .Where(o => o.Valor != "SIN")
            .Select(o => (o.Valor, o.Texto.StartsWith(o.Valor, StringComparison.Ordinal) ? o.Texto[o.Valor.Length..].Trim() : o.Texto)));

    public FiltrosDeterminacionIva Filtros => new(
        SeleccionListaWeb.Tipos(Tipos, TiposExcluidos).Filtrar(v => v is "I" or "E" or "P"),
        SeleccionListaWeb.Formas(Formas, FormasExcluidas),
        SelContrapartes,
        SeleccionLista.De(Metodos, MetodosExcluidos),
        SeleccionLista.De(Etiquetas, EtiquetasExcluidas),
        SeleccionLista.De(Sugerencias, SugerenciasExcluidas),
        SeleccionLista.De(Lados, LadosExcluidos),
        ImporteMin, ImporteMax, Texto);

    public bool EsLista => Pestana is PestanaEmitidos or PestanaRecibidos;

    /// <summary>La tabla de CFDI de la pestaña de lista: emitidos o recibidos.</summary>
    public string Tabla => Pestana == PestanaRecibidos ? "CfdiRecibido" : "CfdiEmitido";

    /// <summary>La lista de la pestaña con los filtros puestos; cuenta los CFDI, no los renglones.</summary>
    public sealed record ListaDeterminacion(IReadOnlyList<RenglonCalculado> Renglones)
    {
        /// <summary>
        /// Several rows can belong to one CFDI, so only distinct ids are counted: three rows from
        /// CFDIs 10, 10 and 11 give 2.
        /// </summary>
        public int TotalResultados => Renglones.Select(r => r.Renglon.CfdiId).Distinct().Count();
    }

    /// <summary>
    /// The list is already in memory; the task only matches the shape the view expects.
    /// </summary>
    public Task<ListaDeterminacion> ListaAsync() => Task.FromResult(new ListaDeterminacion(RenglonesFiltrados));

    /// <summary>Las cajas de filtro de la lista: tipo y forma de pago, y después método y etiqueta.</summary>
    public IReadOnlyList<ListaFiltroModel> Listas()
    {
        // Filtros is read once so every box is built from the same selections.
        var f = Filtros;
        return
        [
            new("f-tipo", "Tipo de comprobante", "Tipos", "TiposExcluidos", FiltrosDeterminacionIva.OpcionesTipos,
                f.Tipos, "Todos", "Ninguno", "seleccionados"),
            ListaFiltroModel.FormasPago(f.Formas) with { NombreIncluidas = "Formas", NombreExcluidas = "FormasExcluidas" },
            new("f-metodo", "Método de pago", "Metodos", "MetodosExcluidos", FiltrosDeterminacionIva.OpcionesMetodos,
                f.Metodos, "Todos", "Ninguno", "seleccionados"),
            new("f-etiqueta", "Etiqueta", "Etiquetas", "EtiquetasExcluidas", FiltrosDeterminacionIva.OpcionesEtiquetas,
                f.Etiquetas, "Todas", "Ninguna", "seleccionadas"),
        ];
    }

    /// <summary>La caja de contraparte, con las contrapartes del mes para buscarlas en el navegador.</summary>
    public Task<BuscadorContraparteModel> BuscadorContraparteAsync() =>
        Task.FromResult(new BuscadorContraparteModel("f-contraparte", Contraparte ?? "", "", "", OpcionesContraparteJson));

    /// <summary>
    /// Rebuilds the query string that brings the user back to the same company, period and tab.
    /// Filters are added only when asked. With EmpresaId 7, Mes 3, tab notas and no handler or
    /// filters, the result begins ?EmpresaId=7 and ends Mes=3&amp;Pestana=notas.
    /// </summary>
    public string Consulta(string? pestana = null, bool conFiltros = false, string? handler = null)
    {
        var p = new List<string>
        {
            $"EmpresaId={EmpresaId}", $"Anio={Anio}", $"Mes={Mes}", $"Pestana={Uri.EscapeDataString(pestana ?? Pestana)}"
        };
        // The handler name is added as given, without escaping.
        if (handler is not null) p.Add($"handler={handler}");
        if (conFiltros)
        {
            // Values are taken from the normalized filters, not the raw lists, so types outside I,
            // E and P are dropped from the link just as they are from the table.
            var f = Filtros;
            p.AddRange(SeleccionListaWeb.Parametros("Tipos", "TiposExcluidos", f.Tipos));
            p.AddRange(SeleccionListaWeb.Parametros("Formas", "FormasExcluidas", f.Formas));
            // A typed counterparty replaces the list parameters, the same precedence
            // SelContrapartes uses, so the link reproduces the filter the user saw.
            if (ContraparteFiltro.Hay(Contraparte))
                p.Add("Contraparte=" + Uri.EscapeDataString(Contraparte!.Trim()));
            else
                p.AddRange(SeleccionListaWeb.Parametros("Contrapartes", "ContrapartesExcluidas", f.Contrapartes));
            p.AddRange(SeleccionListaWeb.Parametros("Metodos", "MetodosExcluidos", f.Metodos));
            p.AddRange(SeleccionListaWeb.Parametros("Etiquetas", "EtiquetasExcluidas", f.Etiquetas));
            p.AddRange(SeleccionListaWeb.Parametros("Sugerencias", "SugerenciasExcluidas", f.Sugerencias));
            p.AddRange(SeleccionListaWeb.Parametros("Lados", "LadosExcluidos", f.Lados));
            // Import filters are written as well, so moving between tabs with a filtered link
            // keeps both sets.
            var imp = FiltrosImportacion;
            p.AddRange(SeleccionListaWeb.Parametros("Conceptos", "ConceptosExcluidos", imp.Conceptos));
            p.AddRange(SeleccionListaWeb.Parametros("Entra", "EntraExcluidos", imp.Entra));
            p.AddRange(SeleccionListaWeb.Parametros("Destinos", "DestinosExcluidos", imp.Destinos));
            p.AddRange(SeleccionListaWeb.Parametros("Origenes", "OrigenesExcluidos", imp.Origenes));
            // Written with the invariant culture so the decimal point stays a dot whatever the
            // server culture is; query string binding reads values the same way.
            if (ImporteMin is { } mn) p.Add("ImporteMin=" + mn.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (ImporteMax is { } mx) p.Add("ImporteMax=" + mx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Blank text is left out, and other text is trimmed and escaped.
            if (!string.IsNullOrWhiteSpace(Texto)) p.Add("Texto=" + Uri.EscapeDataString(Texto.Trim()));
        }
        return "?" + string.Join("&", p);
    }

    /// <summary>
    /// Order matters: messages from a previous redirect, then period normalization, then the
    /// company choice and its access check, before any data for that company is read.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        // A handler that redirected left its message in TempData; reading it here shows the
        // message once.
        Aviso = TempData["Aviso"] as string;
        AvisoReparto = TempData["AvisoReparto"] as string;
        NormalizarPeriodo();
        Empresas = await Acceso.EmpresasVisiblesAsync(ct, true);
        // Picks an explicit EmpresaId first, then the user's default company, then the first
        // visible one, and 0 if none exist.
        EmpresaId = EmpresaId != 0 ? EmpresaId
            : (await new ServicioEmpresaPredeterminada(_db).ObtenerAsync(UsuarioActual.Id(User), ct))?.Id
              ?? Empresas.FirstOrDefault()?.Id ?? 0;
        // With no company there is nothing to check or load; the view uses SinEmpresas instead.
        if (EmpresaId == 0) { SinEmpresas = true; return; }
        // Access is required before any data of the chosen company is queried.
        await Acceso.ExigirAsync(EmpresaId, ct);
        Empresa = Empresas.FirstOrDefault(e => e.Id == EmpresaId);
        EsAdministrador = await Acceso.EsAdministradorAsync(ct);
        var d = await _determinacion.ObtenerAsync(EmpresaId, Anio, Mes, ct);
        Configuracion = await _determinacion.ConfiguracionAsync(EmpresaId, Anio, ct);
        // Without a result, Determinacion stays null, so every derived list and flag comes out
        // empty or false, while Configuracion is already set.
        if (d.SinResultado) { Aviso = AvisoResultadoNoDisponible; return; }
        Determinacion = d;

        // Cancelled CFDIs are loaded only for the two list tabs and filtered to the side being
        // shown.
        if (EsLista) CanceladosDelLado = (await _determinacion.CanceladosDelMesAsync(EmpresaId, Anio, Mes, ct))
            .Where(c => c.Renglon.Lado == LadoActual).ToList();
        DevolucionPedida = await _db.DevolucionesIva.AnyAsync(e => e.EmpresaId == EmpresaId && e.Anio == Anio && e.Mes == Mes, ct);
        // The annual factor proposal is computed only for the summary tab and only when the year
        // uses the annual factor method.
        if (Pestana == PestanaResumen && Configuracion.Metodo == MetodoIva.FactorAnual)
            FactorPropuesto = await _factor.ProponerAsync(EmpresaId, Anio, ct);
        // Late arrivals only make sense for a closed month and are shown only on the summary.
        if (Pestana == PestanaResumen && d.Cerrado) LlegadasTarde = await _cierre.LlegadasTardeAsync(EmpresaId, Anio, Mes, ct);
        // The import tab needs pedimentos applied in another month, the distribution state
        // computed from this month's result, and the import supplier's data.
        if (Pestana == PestanaImportacion)
        {
            AplicadosEnOtroMes = await _pedimentos.AplicadosEnOtroMesAsync(EmpresaId, Anio, Mes, ct);
            Reparto = await _reparto.ObtenerAsync(EmpresaId, Anio, Mes, d.Resultado, ct);
            ProveedorImportacion = await _terceros.CargarProveedorImportacionAsync(EmpresaId, ct);
        }
        if (Pestana == PestanaDiot)
        {
            // The DIOT is built from the determination already loaded, so both views agree on the
            // same figures.
            var r = await _diot.ArmarAsync(EmpresaId, d, ct);
            Diot = new DiotMes(r, d);
            OperacionesDiot = ConstruirOperacionesDiot(Diot.Resultado);
            ProveedorImportacion = await _terceros.CargarProveedorImportacionAsync(EmpresaId, ct);
        }
    }

    /// <summary>Las operaciones sin revisar y las ya revisadas de cada tercero, ordenadas por RFC y régimen.</summary>
    public static IReadOnlyList<OperacionDiotVista> ConstruirOperacionesDiot(ResultadoDiot r)
    {
        // Import rows are left out, so the tercero types and revised operations come only from
        // invoice rows.
        var facturas = r.Renglones.Where(x => !x.EsImportacion).ToList();
        // Each unrevised entry takes its type from the first invoice row with the same RFC;
        // without one the type is derived from the RFC itself.
        var sin = r.SinRevisar.Select(s => new OperacionDiotVista(s.Rfc, s.Regimen,
            facturas.FirstOrDefault(x => x.Rfc == s.Rfc)?.Tercero.Tipo ?? DeductorTerceroDiot.TipoTercero(s.Rfc),
            s.TipoOperacion, false));
        // Revised entries come from one tercero per RFC, with one entry for each régimen in its
        // OperacionPorRegimen map.
        var revisados = facturas.Select(x => x.Tercero).DistinctBy(t => t.Rfc).SelectMany(t =>
            t.OperacionPorRegimen.Select(o => new OperacionDiotVista(t.Rfc, o.Key, t.Tipo, o.Value, true)));
        // Both groups are merged and sorted by RFC and then régimen, so an RFC's revised and
        // unrevised operations sit together.
        return [.. sin.Concat(revisados).OrderBy(o => o.Rfc).ThenBy(o => o.Regimen)];
    }
    /// <summary>
    /// These lists stay empty unless OnGetAsync loaded them for the current tab.
    /// </summary>
    public IReadOnlyList<LlegadaTarde> LlegadasTarde { get; private set; } = [];
    public IReadOnlyList<PedimentoEnOtroMes> AplicadosEnOtroMes { get; private set; } = [];
    public IReadOnlyList<OperacionDiotVista> OperacionesDiot { get; private set; } = [];

    /// <summary>Una operación de la DIOT por RFC y régimen, y si ya se revisó.</summary>
    public sealed record OperacionDiotVista(string Rfc, string Regimen, TipoTerceroDiot Tipo, string TipoOperacion, bool Revisado);

    public DatosTerceroDiot? ProveedorImportacion { get; private set; }
    /// <summary>
    /// Starts as Ninguno and is replaced only on the import tab.
    /// </summary>
    public EstadoReparto Reparto { get; private set; } = EstadoReparto.Ninguno;

    /// <summary>Si el mes todavía no tiene resultado, vuelve a la página y lo dice; nunca afirma cero.</summary>
    private IActionResult AvisarSinResultado()
    {
        // The message travels through TempData because the redirect starts a new request.
        TempData["Aviso"] = AvisoResultadoNoDisponible;
        return Redirect("/Reportes/DeterminacionIva" + Consulta());
    }

    /// <summary>
    /// Exports the DIOT text file. It reloads the month on its own because this handler does not
    /// run OnGetAsync.
    /// </summary>
    public async Task<IActionResult> OnGetTxtAsync(CancellationToken ct)
    {
        NormalizarPeriodo();
        await Acceso.ExigirAsync(EmpresaId, ct);
        var mes = await _diot.ObtenerAsync(EmpresaId, Anio, Mes, ct);
        if (mes.Determinacion.SinResultado)
            return AvisarSinResultado();
        // When the DIOT cannot be downloaded, the user is sent to the DIOT tab with the text of
        // the first warning marked as blocking.
        if (!mes.Resultado.PuedeBajar)
        {
            TempData["Aviso"] = mes.Resultado.Avisos.First(a => a.Bloquea).Texto;
            Pestana = PestanaDiot;
            return Redirect("/Reportes/DeterminacionIva" + Consulta(PestanaDiot));
        }
        // The company RFC is read only here because the file name is built from it.
        var rfc = await _db.Empresas.AsNoTracking().Where(e => e.Id == EmpresaId).Select(e => e.Rfc).FirstAsync(ct);
        return File(GeneradorTxtDiot.Generar(mes.Resultado.Renglones), "text/plain; charset=utf-8", GeneradorTxtDiot.NombreArchivo(rfc, Anio, Mes));
    }

    public Task<IActionResult> OnPostTerceroAsync(string rfc, TipoTerceroDiot tipo, RegionTasa8? region,
        string? numIdFiscal, string? nombreExtranjero, string? pais, string? jurisdiccion, string? efectosFiscales, CancellationToken ct)
        => Protegido(async () =>
        {
            await _terceros.GuardarTerceroAsync(EmpresaId, rfc, new CambioTerceroDiot(tipo, region, numIdFiscal,
                nombreExtranjero, pais, jurisdiccion, efectosFiscales ?? "01"), UsuarioActual.Id(User), ct);
            return "Datos del proveedor guardados.";
        }, ct);

    /// <summary>
    /// A missing efectosFiscales is saved as "01", as in the tercero handler above.
    /// </summary>
    public Task<IActionResult> OnPostProveedorImportacionAsync(string? numIdFiscal, string? nombre,
        string? pais, string? jurisdiccion, string? efectosFiscales, CancellationToken ct)
        => Protegido(async () =>
        {
            await _terceros.GuardarProveedorImportacionAsync(EmpresaId, new CambioProveedorImportacion(numIdFiscal, nombre,
                pais, jurisdiccion, efectosFiscales ?? "01"), UsuarioActual.Id(User), ct);
            return "Datos del proveedor de importaciones guardados.";
        }, ct);

    public Task<IActionResult> OnPostOperacionAsync(string rfc, string regimen, string tipoOperacion, CancellationToken ct)
        => Protegido(async () =>
        {
            await _terceros.GuardarOperacionAsync(EmpresaId, rfc, regimen, tipoOperacion, UsuarioActual.Id(User), ct);
            return "Tipo de operación guardado.";
        }, ct);

    /// <summary>
    /// Builds the Excel workbook with the company header, the determination, the late arrivals
    /// (only for a closed month) and the DIOT built from the same determination.
    /// </summary>
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        NormalizarPeriodo();
        await Acceso.ExigirAsync(EmpresaId, ct);
        var emp = await _db.Empresas.AsNoTracking().Where(e => e.Id == EmpresaId)
            .Select(e => new { e.Rfc, e.RazonSocial }).FirstAsync(ct);
        var d = await _determinacion.ObtenerAsync(EmpresaId, Anio, Mes, ct);
        if (d.SinResultado)
        {
            TempData["Aviso"] = AvisoResultadoNoDisponible;
            return Redirect("/Reportes/DeterminacionIva" + Consulta());
        }
        // An open month has no late arrivals, so the service is not called.
        IReadOnlyList<LlegadaTarde> tarde = d.Cerrado
            ? await _cierre.LlegadasTardeAsync(EmpresaId, Anio, Mes, ct) : [];
        var resultadoDiot = await _diot.ArmarAsync(EmpresaId, d, ct);
        // Determinacion must be set before the header is built, because TextoEstado reads it.
        Determinacion = d;
        var encabezado = new EncabezadoExcelIva(emp.RazonSocial, emp.Rfc, Anio, Mes, TextoEstado, _reloj.GetLocalNow().DateTime);
        return File(GeneradorExcelDeterminacionIva.Generar(encabezado, d, tarde, resultadoDiot),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", GeneradorExcelDeterminacionIva.NombreArchivo(emp.Rfc, Anio, Mes));
    }

    /// <summary>
    /// Gives three states: closed with version and local closing date when a closing record exists,
    /// closed with version only when it does not, and open otherwise.
    /// </summary>
    public string TextoEstado => Determinacion is { Cerrado: true, Cierre: { } c }
        ? $"Cerrado v{Determinacion.Version} el {c.CerradoUtc.ToLocalTime():dd/MM/yyyy}"
        : Determinacion?.Cerrado == true ? $"Cerrado v{Determinacion.Version}" : "Abierto";

    /// <summary>
    /// Saves a decision for one CFDI. The message tells apart an undownloaded payment invoice, zero
    /// changes and a real save.
    /// </summary>
    public Task<IActionResult> OnPostDecisionAsync(int cfdiId, string? uuidFactura, bool? incluir, DestinoIva? destino, decimal? porcentaje, bool? fueraDelFactor,
        string? tratamiento, CancellationToken ct)
        => Protegido(async () =>
        {
            var r = await Aplicador.DecisionAsync(EmpresaId, Anio, Mes, cfdiId, uuidFactura, incluir, destino, porcentaje, fueraDelFactor,
                tratamiento, UsuarioActual.Id(User), ct);
            return r.FacturaNoDescargada ? "La factura del pago no está descargada; el destino no se guardó."
                : r.Cambios == 0 ? "No hubo nada que guardar." : "Guardado.";
        }, ct);

    public Task<IActionResult> OnPostMasivoAsync(List<int> cfdiIds, bool todosFiltrados, bool? incluir,
        DestinoIva? destino, decimal? porcentaje, bool? fueraDelFactor, string? tratamiento, CancellationToken ct)
        => Protegido(async () =>
        {
            // El usuario espera que "filtrado" signifique "tal como aparece en la tabla en este
            // instante". Si recalculamos algo distinto aquí (otra página, otro orden, otro filtro),
            // termina cambiando renglones que nunca vio y el resultado le parece un accidente.
            var d = await _determinacion.ObtenerAsync(EmpresaId, Anio, Mes, ct);
            // RenglonesFiltrados and NotasFiltradas read Determinacion, so it must be set before
            // they are used; the filters come from the values posted with the form.
            Determinacion = d;
            // Ids become a set, so a repeated id counts once and lookups stay cheap.
            var pedidos = cfdiIds.ToHashSet();
            IReadOnlyList<RenglonIva> renglones;
            // The notes tab acts on PPD notes; any other tab acts on RenglonesDelLado, general
            // rows of the current side.
            if (Pestana == PestanaNotas)
            {
                var notas = todosFiltrados ? NotasFiltradas
                    : [.. d.NotasPpd.Where(n => pedidos.Contains(n.Nota.CfdiId))];
                renglones = [.. notas.Select(n => n.Nota)];
            }
            else
            {
                IReadOnlyList<RenglonCalculado> filas = todosFiltrados ? RenglonesFiltrados
                    : [.. RenglonesDelLado.Where(r => pedidos.Contains(r.Renglon.CfdiId))];
                renglones = [.. filas.Select(f => f.Renglon)];
            }
            var r = await Aplicador.MasivoAsync(EmpresaId, Anio, Mes, renglones, incluir, destino, porcentaje, fueraDelFactor,
                tratamiento, UsuarioActual.Id(User), ct);
            // Maps the applier's outcome to a message; the count shown is the number of changes
            // the applier reports.
            return r.Estado switch
            {
                EstadoMasivoIva.SinCambioElegido => "No elegiste ningún cambio.",
                EstadoMasivoIva.SinRenglones => "No hay renglones para cambiar.",
                _ => r.Cambiados == 0 ? "No se guardó ningún cambio." : $"Se guardaron {r.Cambiados} cambios."
            };
        }, ct);

    /// <summary>
    /// Changes one pedimento. Inclusion is saved only for the concept asked for, while a
    /// destination is applied to every import concept of the same CFDI.
    /// </summary>
    public Task<IActionResult> OnPostPedimentoAsync(int cfdiId, int? numConcepto, bool? incluir, DestinoIva? destino, decimal? porcentaje, CancellationToken ct)
        => Protegido(async () =>
        {
            var d = await _determinacion.ObtenerAsync(EmpresaId, Anio, Mes, ct);
            Determinacion = d;
            var filas = RenglonesImportacion.Where(r => r.Renglon.CfdiId == cfdiId).ToList();
            var renglones = filas.Select(r => r.Renglon).ToList();
            var usuario = UsuarioActual.Id(User);
            // The percentage is validated before any write, so a bad value saves nothing.
            AplicadorDecisionesIva.ValidarPorcentaje(destino, porcentaje);
            var cambios = 0;
            // Both values are needed here. With concepts 1, 2 and 3 on the CFDI, numConcepto 2 and
            // incluir true, only concept 2 changes inclusion.
            if (incluir is { } entraA && numConcepto is { } conceptoPedido)
                cambios += await _pedimentos.AplicarAsync(EmpresaId, Anio, Mes, [new ConceptoElegido(cfdiId, conceptoPedido)],
                    new CambioPedimento(entraA, null, null), usuario, ct);
            // With no import rows for that CFDI, a destination has nothing to apply to and is
            // skipped.
            if (destino is { } aDonde && renglones.Count > 0)
            {
                // Import rows are expected to carry a concept number, which becomes part of each
                // key.
                var conceptos = renglones.Select(r => new ConceptoElegido(cfdiId, r.NumConcepto!.Value)).ToList();
                cambios += await _pedimentos.AplicarAsync(EmpresaId, Anio, Mes, conceptos,
                    new CambioPedimento(null, aDonde, porcentaje), usuario, ct);
            }
            // The counts from both calls are added, so one change from either call is enough to
            // report a save.
            return cambios == 0 ? "No hubo nada que guardar." : "Guardado.";
        }, ct);

    /// <summary>
    /// Bulk version for the import tab. It takes the rows shown after filtering, or only the
    /// clicked cfdi:concept keys.
    /// </summary>
    public Task<IActionResult> OnPostPedimentoMasivoAsync(List<string> elegidos, bool todosFiltrados,
        bool? incluir, DestinoIva? destino, decimal? porcentaje, CancellationToken ct)
        => Protegido(async () =>
        {
            // Returns before validating or loading anything when neither change was chosen.
            if (incluir is null && destino is null) return "No elegiste ningún cambio.";
            AplicadorDecisionesIva.ValidarPorcentaje(destino, porcentaje);
            var d = await _determinacion.ObtenerAsync(EmpresaId, Anio, Mes, ct);
            Determinacion = d;
            // Misma regla que en la lista: sin "filtrado" se aplica a lo que el usuario clicó y a nada más.
            var pedidos = (elegidos ?? []).Select(Parsear).Where(c => c is not null)
                .Select(c => c!).ToHashSet();
            // Keys are collected from the import rows themselves, so a clicked key not present in
            // this month's rows is ignored.
            var filas = new List<ConceptoElegido>();
            foreach (var f in todosFiltrados ? RenglonesImportacionFiltrados : RenglonesImportacion)
            {
                var concepto = new ConceptoElegido(f.Renglon.CfdiId, f.Renglon.NumConcepto!.Value);
                if (todosFiltrados || pedidos.Contains(concepto)) filas.Add(concepto);
            }
            // This message is returned when the selection matched no row.
            if (filas.Count == 0) return "No hay renglones para cambiar.";
            var usuario = UsuarioActual.Id(User);
            var cambios = 0;
            if (incluir is not null)
                cambios += await _pedimentos.AplicarAsync(EmpresaId, Anio, Mes, filas, new CambioPedimento(incluir, null, null), usuario, ct);
            // The destination widens to every import concept of each touched CFDI, taken from the
            // unfiltered rows. If concept 1 of CFDI 20 is picked and CFDI 20 also has concept 2,
            // both get the destination.
            if (destino is not null)
            {
                var cfdis = filas.Select(f => f.CfdiId).ToHashSet();
                var conceptos = RenglonesImportacion.Where(r => cfdis.Contains(r.Renglon.CfdiId))
                    .Select(r => new ConceptoElegido(r.Renglon.CfdiId, r.Renglon.NumConcepto!.Value)).ToList();
                cambios += await _pedimentos.AplicarAsync(EmpresaId, Anio, Mes, conceptos,
                    new CambioPedimento(null, destino, porcentaje), usuario, ct);
            }
            // The count is the sum of both calls, so one concept changed in inclusion and
            // destination can count twice.
            return cambios == 0 ? "No se guardó ningún cambio." : $"Se guardaron {cambios} cambios.";
        }, ct);

    /// <summary>
    /// The month must come exactly as yyyy-MM. Any other text raises ArgumentException, which
    /// Protegido turns into a message instead of an error page.
    /// </summary>
    public Task<IActionResult> OnPostMoverPedimentoAsync(int cfdiId, string mesDestino, CancellationToken ct)
        => Protegido(async () =>
        {
            if (!DateTime.TryParseExact(mesDestino, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                throw new ArgumentException("Elige un mes de aplicación válido.");
            await _pedimentos.MoverAsync(EmpresaId, cfdiId, d.Year, d.Month, UsuarioActual.Id(User), ct);
            // The parsed month is from 1 to 12, so the index is from 0 to 11.
            return $"El pedimento se aplicará en {Meses[d.Month - 1]} {d.Year}.";
        }, ct);

    public Task<IActionResult> OnPostRegresarPedimentoAsync(int cfdiId, CancellationToken ct)
        => Protegido(async () =>
        {
            await _pedimentos.RegresarAsync(EmpresaId, cfdiId, UsuarioActual.Id(User), ct);
            return "El pedimento regresó a su mes.";
        }, ct);

    /// <summary>
    /// The supplier comes as two parts joined by a pipe and is split at the first one only: "A|B|C"
    /// gives "A" and "B|C". An empty part is rejected. Errors go to AvisoReparto so they appear
    /// next to the distribution box.
    /// </summary>
    public Task<IActionResult> OnPostRepartoAsync(string proveedor, decimal iva, CancellationToken ct)
        => Protegido(async () =>
        {
            var partes = (proveedor ?? "").Split('|', 2);
            if (partes.Length != 2 || partes[0].Length == 0 || partes[1].Length == 0) throw new ArgumentException("Elige un proveedor.");
            await _reparto.GuardarAsync(EmpresaId, Anio, Mes, partes[0], partes[1], iva, UsuarioActual.Id(User), ct);
            return "Reparto guardado.";
        }, ct, claveError: "AvisoReparto");

    public Task<IActionResult> OnPostQuitarRepartoAsync(int id, CancellationToken ct)
        => Protegido(async () =>
        {
            await _reparto.QuitarAsync(EmpresaId, Anio, Mes, id, UsuarioActual.Id(User), ct);
            return "Proveedor quitado del reparto.";
        }, ct, claveError: "AvisoReparto");

    /// <summary>El modal manda el id del CFDI y el concepto; lo que no llega en ese formato se descarta.</summary>
    private static ConceptoElegido? Parsear(string? valor)
    {
        // Accepts exactly two integers separated by a colon: "12:3" gives CFDI 12, concept 3,
        // while "12", "12:3:4" or "x:3" give null and are dropped by the caller.
        var partes = (valor ?? "").Split(':');
        return partes.Length == 2 && int.TryParse(partes[0], out var cfdi) && int.TryParse(partes[1], out var concepto)
            ? new ConceptoElegido(cfdi, concepto) : null;
    }

    /// <summary>
    /// The one-line handlers below hand their values straight to a service and return a fixed
    /// confirmation; Protegido supplies the access check and the error handling.
    /// </summary>
    public Task<IActionResult> OnPostUsarProporcionalAsync(int cfdiRelacionId, bool usar, CancellationToken ct)
        => Protegido(async () => { await _decisiones.UsarProporcionalAsync(EmpresaId, Anio, Mes, cfdiRelacionId, usar, UsuarioActual.Id(User), ct); return "Guardado."; }, ct);

    public Task<IActionResult> OnPostMetodoAsync(MetodoIva metodo, decimal? factorCapturado, CancellationToken ct)
        => Protegido(async () => { await _decisiones.GuardarMetodoAsync(EmpresaId, Anio, metodo, factorCapturado, UsuarioActual.Id(User), ct); return "Método guardado."; }, ct);

    public Task<IActionResult> OnPostCompensacionAsync(RespuestaNotasCompensacion respuesta, CancellationToken ct)
        => Protegido(async () => { await _decisiones.ResponderCompensacionAsync(EmpresaId, Anio, respuesta, UsuarioActual.Id(User), ct); return "Guardado."; }, ct);

    public Task<IActionResult> OnPostCerrarAsync(CancellationToken ct)
        => Protegido(async () => { await _cierre.CerrarAsync(EmpresaId, Anio, Mes, UsuarioActual.Id(User), ct); return "Mes cerrado."; }, ct);

    /// <summary>
    /// A missing reason becomes an empty string before reaching the service, and the admin flag is
    /// passed along for the service to decide.
    /// </summary>
    public Task<IActionResult> OnPostReabrirAsync(string motivo, CancellationToken ct)
        => Protegido(async () =>
        {
            await _cierre.ReabrirAsync(EmpresaId, Anio, Mes, motivo ?? "", UsuarioActual.Id(User), await Acceso.EsAdministradorAsync(ct), ct);
            return "Mes reabierto.";
        }, ct);

    /// <summary>
    /// Passes the admin flag as well, since recalculating rereads the XML for the month.
    /// </summary>
    public Task<IActionResult> OnPostRecalcularAsync(CancellationToken ct)
        => Protegido(async () =>
        {
            await _cierre.RecalcularAsync(EmpresaId, Anio, Mes, UsuarioActual.Id(User), await Acceso.EsAdministradorAsync(ct), ct);
            return "Se volvieron a leer los XML y se recalculó el mes.";
        }, ct);

    public Task<IActionResult> OnPostDevolucionAsync(bool pedida, CancellationToken ct)
        => Protegido(async () =>
        {
            await _cierre.MarcarDevolucionAsync(EmpresaId, Anio, Mes, pedida, UsuarioActual.Id(User), ct);
            // The message reflects the value that was sent, not a value read back from storage.
            return pedida ? "Saldo a favor marcado como pedido en devolución." : "Se quitó la marca de devolución.";
        }, ct);

    /// <param name="claveError">Dónde cae el aviso en caso de error (para el cuadro rojo con ancla).</param>
    private async Task<IActionResult> Protegido(Func<Task<string>> accion, CancellationToken ct, string claveError = "Aviso")
    {
        NormalizarPeriodo();
        // The access check runs before the try block, so anything it throws is not turned into a
        // message by the catch clauses below.
        await Acceso.ExigirAsync(EmpresaId, ct);
        // A request is treated as a background call only when the X-Requested-With header equals
        // "fetch"; HttpContext is read with a null check.
        var esFetch = HttpContext?.Request.Headers["X-Requested-With"].ToString() == "fetch";
        try
        {
            var mensaje = await accion();
            // Cuando la decisión se guarda por detrás (AJAX), no se recarga: sólo se confirma.
            if (esFetch) return new JsonResult(new { ok = true, mensaje });
            // For a normal form post the message waits in TempData for the GET that follows the
            // redirect.
            TempData["Aviso"] = mensaje;
        }
        catch (UnauthorizedAccessException)
        {
            // Sin permiso para esta empresa: se niega en vez de cambiar algo o mentir con un OK.
            return Forbid();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types become user messages; any other exception leaves this
            // method.
            if (esFetch) return new JsonResult(new { ok = false, mensaje = e.Message });
            TempData[claveError] = e.Message;
        }
        // The redirect keeps company, period and tab but not the filters, since Consulta is called
        // without them.
        return Redirect("/Reportes/DeterminacionIva" + Consulta());
    }

    /// <summary>
    /// Called first by every handler so later code can rely on a valid period and tab.
    /// </summary>
    private void NormalizarPeriodo()
    {
        // If either value is out of range, both are replaced: Mes 13 with a valid year still
        // resets the year too, to the month before the local current date.
        if (Anio is < 2000 or > 2100 || Mes is < 1 or > 12)
        {
            var hoy = _reloj.GetLocalNow();
            // Going back one month from January yields December of the previous year.
            var ant = hoy.DateTime.AddMonths(-1);
            Anio = ant.Year;
            Mes = ant.Month;
        }
        if (Pestana is not (PestanaResumen or PestanaEmitidos or PestanaRecibidos or PestanaNotas or PestanaImportacion or PestanaDiot))
            Pestana = PestanaResumen;
    }
}
