/*
 * Razor page model that lists downloaded retention CFDIs filtered by company, period, type,
 * complement and ADD load state, and adds to each row a Contabilizado text built from the
 * accounting policies linked to its UUID. OnGetAsync and OnGetExcelAsync share the same steps:
 * apply initial filter values, query the rows, then call LeerContabilidadAsync. The single-row
 * handlers (detail, XML, PDF, retry) load the row through ExigirRetencionAsync, which checks
 * company access. Downloads and failures are written to the event log through RegistrarAsync.
 * Redirects rebuild the current filters with ConsultaBase, so the user comes back to the same
 * filtered list.
 */
namespace DescargaXML.Web.Pages.Cfdis;

using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Retenciones;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

public class RetencionesModel : PageModel
{
    /// <summary>
    /// Shown when the company is not found, has no ADD, or has no readable bases; SinDato is used
    /// instead when reading the accounting failed.
    /// </summary>
    public const string SinContabilidad = "Sin contabilidad";
    public const string SinDato = "sin dato";
    public const string AvisoSinDato = "No se pudo leer la contabilidad de CONTPAQi; la columna Contabilizado muestra «sin dato».";

    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _contabilidad;
    private readonly IBasesContablesEmpresa _bases;
    private readonly IAlmacenArchivos _almacen;
    private readonly CargadorRetencionesAdd _cargador;
    /// <summary>
    /// Filled on first use by the Acceso property for the current user and reused for the rest of
    /// the request.
    /// </summary>
    private AccesoEmpresas? _acceso;

    public RetencionesModel(AppDbContext db, ILectorContabilidad contabilidad, IBasesContablesEmpresa bases,
        IAlmacenArchivos almacen, CargadorRetencionesAdd cargador)
    {
        _db = db;
        _contabilidad = contabilidad;
        _bases = bases;
        _almacen = almacen;
        _cargador = cargador;
    }

    [BindProperty(SupportsGet = true)]
    public List<int> EmpresaIds { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> Tipos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> TiposExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> Complementos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> ComplementosExcluidos { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> EstadosAdd { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public List<string> EstadosAddExcluidos { get; set; } = new();

    // Los valores iniciales del período deben poder distinguirse de un "—
    // aplicar filtro —" explícito: sin esto no se podía filtrar un período
    // sin empresas.
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? Desde { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? Hasta { get; set; }

    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public IReadOnlyList<RetencionDescargada> Filas { get; private set; } = Array.Empty<RetencionDescargada>();

    /// <summary>RetencionDescargada.Id → texto de Contabilizado.</summary>
    public IReadOnlyDictionary<int, string> Contabilidad { get; private set; } =
        new Dictionary<int, string>();

    public IReadOnlyList<AvisoBaseContable> AvisosContabilidad { get; private set; } =
        Array.Empty<AvisoBaseContable>();

    /// <summary>Null cuando la contabilidad se pudo leer.</summary>
    public string? AvisoContabilidad { get; private set; }

    public string? Aviso { get; private set; }

    /// <summary>
    /// The predicate keeps only the two type keys that ListaTipos offers.
    /// </summary>
    public SeleccionLista SelTipos => SeleccionLista
        .De(Tipos, TiposExcluidos)
        .Filtrar(v => v is "EMITIDAS" or "RECIBIDAS");

    /// <summary>
    /// Not restricted to a fixed set, because the complement options come from the data of the
    /// period.
    /// </summary>
    public SeleccionLista SelComplementos => SeleccionLista.De(Complementos, ComplementosExcluidos);

    public SeleccionLista SelEstados => SeleccionLista
        .De(EstadosAdd, EstadosAddExcluidos)
        .Filtrar(v => v is "DESCARGADO" or "CARGADO" or "ERROR");

    /// <summary>
    /// The option keys here must match the values admitted by SelTipos, or a checked option would
    /// be filtered out.
    /// </summary>
    public ListaFiltroModel ListaTipos => new(
        "f-ret-tipo", "Tipo",
        "Tipos", "TiposExcluidos",
        new[]
        {
            new OpcionLista("EMITIDAS", "Emitida", "emitida"),
            new OpcionLista("RECIBIDAS", "Recibida", "recibida"),
        },
        SelTipos, "Todas", "Ninguna", "seleccionadas");

    /// <summary>Las etiquetas dependen de los datos —son los complementos que hay en el período.</summary>
    public ListaFiltroModel ListaComplementos => new(
        "f-ret-complemento", "Complemento",
        "Complementos", "ComplementosExcluidos",
        OpcionesComplementos.Select(c => new OpcionLista(c.ToUpperInvariant(), c, c.ToLowerInvariant())).ToList(),
        SelComplementos, "Todos", "Ninguno", "seleccionados");

    /// <summary>
    /// Same rule as ListaTipos: these three keys are the only ones SelEstados admits.
    /// </summary>
    public ListaFiltroModel ListaEstados => new(
        "f-ret-estado", "Estado del ADD",
        "EstadosAdd", "EstadosAddExcluidos",
        new[]
        {
            new OpcionLista("DESCARGADO", "Descargado", "descargado"),
            new OpcionLista("CARGADO", "Cargado en el ADD", "cargado en el add"),
            new OpcionLista("ERROR", "Error al subir al ADD", "error al subir al add"),
        },
        SelEstados, "Todos", "Ninguno", "seleccionados");

    /// <summary>
    /// Set only by OnGetAsync; in every other handler it stays empty.
    /// </summary>
    private IReadOnlyList<string> OpcionesComplementos { get; set; } = Array.Empty<string>();

    public static readonly IReadOnlyList<string> Encabezados = new[]
    {
        "Tipo", "UUID", "Emisor", "Receptor", "Expedición", "Ejercicio", "Meses",
        "Clave", "Complementos", "Operación", "Retenido",
        "ADD", "Contabilizado", "Cancelada",
    };

    /// <summary>
    /// Read by index alongside Encabezados, so both must keep 14 entries in the same order; the two
    /// true entries are indices 9 and 10, Operación and Retenido.
    /// </summary>
    public static readonly IReadOnlyList<bool> AlineaDerecha =
        new[] { false, false, false, false, false, false, false, false, false, true, true, false, false, false };

    public string ConsultaBase
    {
        get
        {
            // Starting with Filtrado=true makes a followed link take the Filtrado branch of
            // AplicarValoresInicialesAsync, so defaults are not applied over the user's choice.
            var partes = new List<string> { "Filtrado=true" };
            // Repeated ids are written once, e.g. EmpresaIds [3, 3, 5] gives
            // "EmpresaIds=3&EmpresaIds=5".
            partes.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));
            // Invariant yyyy-MM-dd keeps the date format independent of the server culture, so
            // model binding reads it back the same way.
            if (Desde is { } desde) partes.Add("Desde=" + desde.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            if (Hasta is { } hasta) partes.Add("Hasta=" + hasta.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            partes.AddRange(SeleccionListaWeb.Parametros("Tipos", "TiposExcluidos", SelTipos));
            partes.AddRange(SeleccionListaWeb.Parametros("Complementos", "ComplementosExcluidos", SelComplementos));
            partes.AddRange(SeleccionListaWeb.Parametros("EstadosAdd", "EstadosAddExcluidos", SelEstados));
            return string.Join("&", partes);
        }
    }

    public string UrlLista => "/Cfdis/Retenciones?" + ConsultaBase;

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Must run before anything reads EmpresaIds, Desde or Hasta, because Filtro and
        // ConsultaBase take them as they stand after this step.
        await AplicarValoresInicialesAsync(ct);
        // Picks up the message left by a previous handler before its redirect.
        Aviso = TempData["Aviso"] as string;
        // EsSinAdd searches this list, so it only answers correctly after this line in a GET.
        Empresas = (await Acceso.EmpresasVisiblesAsync(ct, true)).OrderBy(e => e.Rfc).ToList();

        // Queried with every selection set to Todas so the complement options list every
        // complement of the period, even ones the current selection hides.
        var todas = await ConsultaRetenciones.FiltrarAsync(ConsultaPeriodo(),
            Filtro(SeleccionLista.Todas, SeleccionLista.Todas, SeleccionLista.Todas), ct);
        OpcionesComplementos = ConsultaRetenciones.ComplementosDistintos(todas).ToList();

        Filas = await ConsultaRetenciones.FiltrarAsync(ConsultaPeriodo(), Filtro(SelTipos, SelComplementos, SelEstados), ct);

        // Returns a text for every row, so the view can index Contabilidad by row id.
        var contab = await LeerContabilidadAsync(Filas, ct);
        Contabilidad = contab.Textos;
        AvisosContabilidad = contab.Avisos;
        AvisoContabilidad = contab.Fallo ? AvisoSinDato : null;
    }

    /// <summary>Para distinguir «sin estar en el ADD» de un fallo real.</summary>
    public bool EsSinAdd(int empresaId) =>
        Empresas.Any(e => e.Id == empresaId && !e.TieneAdd);

    /// <summary>
    /// Retries loading one retention into the ADD and returns to the list with a message in
    /// TempData.
    /// </summary>
    public async Task<IActionResult> OnPostReintentarAsync(int id, CancellationToken ct)
    {
        var fila = await ExigirRetencionAsync(id, ct);
        if (fila is null) return NotFound();

        // Checked in the database instead of through Empresas, because a POST does not run
        // OnGetAsync and Empresas is empty here.
        var tieneAdd = await _db.Empresas.AsNoTracking()
            .AnyAsync(e => e.Id == fila.EmpresaId && e.GuidEmpresaDalriren != "", ct);
        if (!tieneAdd)
        {
            TempData["Aviso"] = "Esta empresa no usa el ADD; la retención no se sube.";
            return Redirect(UrlLista);
        }

        // CargarAsync reports success as a bool; failure details go to the row, which is why the
        // message points to the table.
        var ok = await _cargador.CargarAsync(id, ct);
        TempData["Aviso"] = ok
            ? "La retención se cargó al ADD."
            : "El reintento falló. Revisa el detalle del error en la tabla.";
        return Redirect(UrlLista);
    }

    // ------------- XML / PDF -------------

    public async Task<IActionResult> OnGetDetalleAsync(int id, CancellationToken ct)
    {
        // Missing or inaccessible rows still return the partial, with an error text and no data.
        var fila = await ExigirRetencionAsync(id, ct);
        if (fila is null)
            return Partial("_DetalleRetencion",
                new DetalleRetencionModelo(null, null, "No se encontró la retención o su XML.", "", ConsultaBase));

        // Read before parsing so both the success and the failure partial can show Contabilizado;
        // indexing Textos by fila.Id works because every row of the list gets a text.
        var contab = await LeerContabilidadAsync(new[] { fila }, ct);
        try
        {
            var datos = RetencionParser.Parse(await _almacen.LeerAsync(fila.RutaArchivo, ct));
            return Partial("_DetalleRetencion",
                new DetalleRetencionModelo(fila, datos, null, contab.Textos[fila.Id], ConsultaBase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only failures are logged here; opening the detail is not recorded as a download.
            await RegistrarAsync(fila.EmpresaId, false,
                $"No se pudo leer el XML de la retención {fila.Uuid}: {ex.Message}", ct);
            return Partial("_DetalleRetencion",
                new DetalleRetencionModelo(fila, null, "No se pudo leer el XML de la retención.", contab.Textos[fila.Id], ConsultaBase));
        }
    }

    public async Task<IActionResult> OnGetXmlAsync(int id, CancellationToken ct)
    {
        var fila = await ExigirRetencionAsync(id, ct);
        if (fila is null) return NotFound();

        try
        {
            var contenido = await _almacen.LeerAsync(fila.RutaArchivo, ct);
            // Logged only after the file was read, so a failed read never produces a success
            // entry; an anonymous name leaves that part of the message blank.
            await RegistrarAsync(fila.EmpresaId, true,
                $"XML de la retención {fila.Uuid} descargado por {User.Identity?.Name}.", ct);
            return File(contenido, "application/xml", $"{fila.Uuid}.xml");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await RegistrarAsync(fila.EmpresaId, false, $"XML de la retención {fila.Uuid} no se pudo leer: {ex.Message}", ct);
            TempData["Aviso"] = "No se pudo leer el XML de la retención.";
            return Redirect(UrlLista);
        }
    }

    public async Task<IActionResult> OnGetPdfAsync(int id, CancellationToken ct)
    {
        var fila = await ExigirRetencionAsync(id, ct);
        if (fila is null) return NotFound();

        try
        {
            var datos = RetencionParser.Parse(await _almacen.LeerAsync(fila.RutaArchivo, ct));
            // Parsing and generation run inside the try, so a broken XML ends in the failure
            // message instead of an error page.
            var pdf = GeneradorPdfRetencion.Generar(datos);
            await RegistrarAsync(fila.EmpresaId, true,
                $"PDF de la retención {fila.Uuid} descargado por {User.Identity?.Name}.", ct);
            return File(pdf, "application/pdf", $"{fila.Uuid}.pdf");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await RegistrarAsync(fila.EmpresaId, false, $"PDF de la retención {fila.Uuid} no se pudo generar: {ex.Message}", ct);
            TempData["Aviso"] = "No se pudo generar el PDF de la retención.";
            return Redirect(UrlLista);
        }
    }

    /// <summary>
    /// Repeats the list query of OnGetAsync with the same filters but skips the complement-options
    /// query, which the spreadsheet does not need.
    /// </summary>
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        await AplicarValoresInicialesAsync(ct);
        Filas = await ConsultaRetenciones.FiltrarAsync(ConsultaPeriodo(), Filtro(SelTipos, SelComplementos, SelEstados), ct);

        var contabilidad = await LeerContabilidadAsync(Filas, ct);

        // Each cell list follows the order of Encabezados; Receptor falls back to
        // NumRegIdTribReceptor when RfcReceptor is null or empty, and Meses prints two digits,
        // e.g. months 1 and 3 give "01–03".
        var filas = Filas.Select(r => new List<Celda>
        {
            r.Tipo == TipoSolicitud.Emitidas ? "Emitida" : "Recibida",
            r.Uuid.ToUpperInvariant(),
            (r.RfcEmisor + " " + r.NombreEmisor).Trim(),
            ((string.IsNullOrEmpty(r.RfcReceptor) ? r.NumRegIdTribReceptor : r.RfcReceptor) + " " + r.NombreReceptor).Trim(),
            r.FechaExpedicion.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            r.Ejercicio.ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"{r.MesInicial:00}–{r.MesFinal:00}",
            r.CveRetenc,
            r.Complementos,
            new Celda(Dinero(r.MontoTotalOperacion), r.MontoTotalOperacion, null, null),
            new Celda(Dinero(r.MontoTotalRetenido), r.MontoTotalRetenido, null, null),
            IndexModel.EtiquetaEstado(r.EstadoCarga),
            contabilidad.Textos.GetValueOrDefault(r.Id, ""),
            r.EsCancelada ? "Sí" : "No",
        })
        .ToList();

        var tabla = new TablaPdf("Retenciones", "Retenciones e información de pagos", Encabezados, AlineaDerecha,
            filas, null, 8, false, null, null);
        var excel = DescargaXML.Core.Excel.GeneradorExcelReporte.GenerarHojas(new[] { ("Retenciones", tabla) });

        // A company id is logged only when exactly one positive id is selected: [4] gives 4, while
        // [4, 7] or [0] give null.
        int? empresaId = EmpresaIds is { Count: 1 } && EmpresaIds[0] > 0 ? EmpresaIds[0] : null;
        await RegistrarAsync(empresaId, true,
            $"Excel de retenciones ({filas.Count} filas) descargado por {User.Identity?.Name}.", ct);
        return File(excel, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"retenciones-{DateTime.Today:yyyy-MM-dd}.xlsx");
    }

    /// <summary>
    /// Invariant N2 with a leading "$", e.g. 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Dinero(decimal monto) => "$" + monto.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    // ------------- helpers -------------

    private IQueryable<RetencionDescargada> ConsultaPeriodo() =>
        _db.Retenciones.AsNoTracking();

    /// <summary>
    /// Company ids and dates come from the bound properties; only the three list selections vary,
    /// so OnGetAsync can ask for all options with the same period.
    /// </summary>
    private FiltroRetenciones Filtro(SeleccionLista tipos, SeleccionLista complementos, SeleccionLista estados) => new(
        EmpresaIds, Desde, Hasta, tipos, complementos, estados);

    /// <summary>
    /// Access is checked only when the row exists; callers treat null as not found.
    /// </summary>
    private async Task<RetencionDescargada?> ExigirRetencionAsync(int id, CancellationToken ct)
    {
        var fila = await _db.Retenciones.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (fila is not null) await Acceso.ExigirAsync(fila.EmpresaId, ct);
        return fila;
    }

    /// <summary>
    /// Built lazily because User is only set on the request, not in the constructor.
    /// </summary>
    private AccesoEmpresas Acceso =>
        _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// When Filtrado is set, the requested company ids are only narrowed to the ones the user may
    /// see and the dates are left as sent.
    /// </summary>
    private async Task AplicarValoresInicialesAsync(CancellationToken ct)
    {
        if (Filtrado)
        {
            EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);
            return;
        }
        // On a first visit a default company is resolved for the user and then narrowed by access
        // like an explicit choice.
        EmpresaIds = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), EmpresaIds, false, ct);
        EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);
        // Defaults apply only when both dates are missing, e.g. from January 1 of the current year
        // to today; a single given date leaves the other null.
        if (Desde is null && Hasta is null)
        {
            var hoy = DateTime.Today;
            Desde = new DateTime(hoy.Year, 1, 1);
            Hasta = hoy;
        }
    }

    /// <summary>
    /// La contabilidad se lee de CONTPAQi por empresa. Si la base no se puede
    /// leer, se marca el fallo y la columna muestra «sin dato».
    /// </summary>
    private async Task<ResultadoContabilidad> LeerContabilidadAsync(IReadOnlyList<RetencionDescargada> filas, CancellationToken ct)
    {
        var textos = new Dictionary<int, string>();
        var fallo = false;
        var avisos = new List<AvisoBaseContable>();

        // Grouped by company so each company's bases are fetched once, whatever its number of
        // rows.
        foreach (var grupo in filas.GroupBy(r => r.EmpresaId))
        {
            var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == grupo.Key, ct);
            // Companies without ADD have no accounting to read, so none of their rows count as a
            // failure.
            if (empresa is null || !empresa.TieneAdd)
            {
                foreach (var r in grupo) textos[r.Id] = SinContabilidad;
                continue;
            }

            IReadOnlyList<PolizaCfdi>? bases;
            bool ligadasSinVigentes = false;
            try
            {
                // Duplicate UUIDs differing only in letter case are sent once.
                var uuids = grupo.Select(r => r.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var ligadas = await _bases.ObtenerAsync(empresa, ct, false);
                // Notices are gathered for every company read, even when its bases later turn out
                // empty.
                avisos.AddRange(AvisoBaseContable.De(empresa, ligadas));
                var vigentes = ligadas.Vigentes;
                // Todas las bases de DALRIREN están dadas de baja en CONTPAQi: no es
                // «no existe contabilidad», es una base que no se puede leer.
                ligadasSinVigentes = vigentes.Count == 0 && ligadas.Bases.Count > 0;
                // Left null when there are no vigent bases, which the loop below turns into
                // SinDato or SinContabilidad.
                bases = vigentes.Count == 0 ? null :
                    await _contabilidad.PolizasDeUuidsAsync(vigentes, uuids, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure marks only this company's rows as SinDato; the other companies are
                // still read.
                fallo = true;
                foreach (var r in grupo) textos[r.Id] = SinDato;
                continue;
            }
            // Set outside the try so the warning banner also appears when every linked base is
            // retired.
            if (ligadasSinVigentes) fallo = true;

            foreach (var r in grupo)
            {
                if (bases is null)
                {
                    // Linked bases that are all retired read as SinDato; a company with no linked
                    // bases at all reads as SinContabilidad.
                    textos[r.Id] = ligadasSinVigentes ? SinDato : SinContabilidad;
                    continue;
                }
                // Matched without regard to case, and several policies for one UUID are joined,
                // e.g. labels A and B give "A, B"; no match gives "No".
                var polizas = bases
                    .Where(p => string.Equals(p.Uuid, r.Uuid, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                textos[r.Id] = polizas.Count == 0 ? "No"
                    : string.Join(", ", polizas.Select(p => p.Etiqueta));
            }
        }

        return new ResultadoContabilidad(textos, fallo, avisos);
    }

    /// <summary>
    /// Lo que se lee de la contabilidad: el texto de cada retención, si hubo
    /// un fallo al leerla y los avisos de las bases contables.
    /// </summary>
    private sealed record ResultadoContabilidad(
        IReadOnlyDictionary<int, string> Textos,
        bool Fallo,
        IReadOnlyList<AvisoBaseContable> Avisos);

    /// <summary>
    /// Messages longer than 4000 characters are cut to their first 4000, and any save error except
    /// cancellation is ignored so logging never breaks the download it records.
    /// </summary>
    private async Task RegistrarAsync(int? empresaId, bool exito, string mensaje, CancellationToken ct)
    {
        try
        {
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = empresaId,
                Tipo = TipoEvento.VentanaPublica,
                Exito = exito,
                Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000],
            });
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

}
