using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Reportes;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Two constructors exist, so this attribute makes dependency injection use the five-service one.
/// The two-argument one is for tests.
/// </summary>
[method: Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
public class IvaModel(
    AppDbContext db,
    ReporteIvaPorPeriodo reporte,
    Core.Impuestos.Iva.ServicioDeterminacionIva determinacion,
    Core.Impuestos.Iva.ServicioDecisionesIva decisiones,
    Core.Impuestos.Iva.ServicioCierreIva cierre) : PaginaReporteBase(db)
{
    /// <summary>Para las pruebas: sólo con el reporte; los demás servicios se crean aquí.</summary>
    public IvaModel(AppDbContext db, ReporteIvaPorPeriodo reporte) : this(db, reporte, null!, null!, null!)
    {
        // The field initializers have already run with the null! arguments. The body then replaces
        // them. The steps must stay in this order because the decision and closure services both
        // take _determinacion.
        _determinacion = new Core.Impuestos.Iva.ServicioDeterminacionIva(db);
        _decisiones = new Core.Impuestos.Iva.ServicioDecisionesIva(
            db, _determinacion, new Core.Impuestos.Iva.ServicioFactorAnualIva(db, _determinacion), TimeProvider.System);
        // With this store, any closure step that reads or saves a file throws
        // NotSupportedException. Protegido does not catch that exception, so it leaves the
        // handler.
        _cierre = new Core.Impuestos.Iva.ServicioCierreIva(
            db,
            _determinacion,
            new AlmacenSinArchivos(),
            TimeProvider.System);
    }

    /// <summary>Un almacén que falla si se le pide leer o guardar un archivo.</summary>
    private sealed class AlmacenSinArchivos : Core.Servicios.IAlmacenArchivos
    {
        public Task<byte[]> LeerAsync(string rutaRelativa, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> GuardarAsync(string rutaRelativa, byte[] contenido, CancellationToken ct)
            => throw new NotSupportedException();
    }

    private readonly ReporteIvaPorPeriodo _reporte = reporte;
    private readonly Core.Impuestos.Iva.ServicioDeterminacionIva _determinacion = determinacion;
    private readonly Core.Impuestos.Iva.ServicioDecisionesIva _decisiones = decisiones;
    private readonly Core.Impuestos.Iva.ServicioCierreIva _cierre = cierre;
    private const int AnioMinimo = 2000;
    private Core.Acceso.AccesoEmpresas? _acceso;
    /// <summary>
    /// The access object is created on first use, so User is read only when a handler needs it.
    /// </summary>
    private Core.Acceso.AccesoEmpresas Acceso => _acceso ??= new(Db, UsuarioActual.Id(User));

    /// <summary>Se puede no considerar las notas de crédito; por defecto se incluyen.</summary>
    [BindProperty(SupportsGet = true)]
    public bool ConsiderarNotas { get; set; } = true;

    /// <summary>El IVA de las pólizas de importación se acredita al mes de la póliza, y
    /// no es un CFDI. Por defecto se suma a la columna del mes.</summary>
    [BindProperty(SupportsGet = true)]
    public bool Importacion { get; set; } = true;

    /// <summary>
    /// HrefCelda links only the cells in this set, and it is empty until OnGetAsync fills it.
    /// </summary>
    public IReadOnlySet<CeldaIva> Celdas { get; private set; } = new HashSet<CeldaIva>();

    /// <summary>Los años que se ofrecen en el filtro: desde el primero con comprobantes hasta el
    /// año en curso.</summary>
    public IReadOnlyList<int> AniosPeriodo { get; private set; } = [];

    public IReadOnlyList<IvaPorMes> Filas { get; private set; } = [];

    /// <summary>Las tarjetas de resumen del periodo.</summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    /// <summary>Los meses que ya tienen su declaración presentada.</summary>
    public IReadOnlySet<(int EmpresaId, int Anio, int Mes)> MesesCerrados { get; private set; }
        = new HashSet<(int, int, int)>();

    /// <summary>Los meses cerrados a los que les han cambiado las cifras después de presentarlos.</summary>
    public IReadOnlySet<(int EmpresaId, int Anio, int Mes)> MesesConCambios { get; private set; }
        = new HashSet<(int, int, int)>();

    /// <summary>Las llegadas tarde de la lista, por comprobante. Vacío si el mes no está cerrado.</summary>
    public IReadOnlyDictionary<int, Core.Impuestos.Iva.LlegadaTarde> LlegadasTardeLista { get; private set; }
        = new Dictionary<int, Core.Impuestos.Iva.LlegadaTarde>();

    /// <summary>Serie y folio de los comprobantes de la lista.</summary>
    public IReadOnlyDictionary<int, string> SerieFolio { get; private set; } = new Dictionary<int, string>();

    /// <summary>El RFC de la empresa de la lista.</summary>
    public string RfcLista { get; private set; } = string.Empty;

    /// <summary>La lista que se muestra al final. Nula cuando no se eligió ninguna celda.</summary>
    public Core.Reportes.ListaCifraIva? Lista { get; private set; }

    /// <summary>Si la declaración del mes de la lista ya se presentó.</summary>
    public bool ListaCerrada { get; private set; }

    public override FiltrosDisponibles Disponibles =>
        FiltrosDisponibles.FormaPago | FiltrosDisponibles.UsoCfdi | FiltrosDisponibles.RfcContraparte;

    [BindProperty(SupportsGet = true)] public int? Anio { get; set; }
    [BindProperty(SupportsGet = true)] public int? Mes { get; set; }

    /// <summary>El tope del periodo: diciembre, o en el año en curso el mes que va; si el mes
    /// elegido pasa de ese tope, el mes elegido.</summary>
    public int UltimoMesPeriodo
    {
        get
        {
            // Example: if today is in July of the chosen year, the limit is 7, and a chosen Mes of
            // 9 raises it to 9. Any other year, or no year, gives 12.
            var hasta = Anio == DateTime.Today.Year ? DateTime.Today.Month : 12;
            return Mes is { } m && m > hasta ? m : hasta;
        }
    }

    public override bool PeriodoMensual => true;

    protected override string EtiquetaPeriodoMensual => Mes is { } m ? $"{Pages.IndexModel.NombreMes(m)} {Anio}" : $"{Anio}";

    public int SinTipoCambio { get; private set; }

    public override string RutaPagina => "/Reportes/Iva";

    /// <summary>Los filtros propios de la página: las notas, la importación y el periodo.</summary>
    protected override IReadOnlyList<FiltroPropio> FiltrosPropios =>
    [
        new($"ConsiderarNotas={ConsiderarNotas}", ConsiderarNotas ? null : "Sin notas de crédito"),
        new($"Importacion={Importacion}", Importacion ? null : "Sin IVA de importación"),
        new(Anio is { } y ? $"Anio={y}&Mes={Mes}" : string.Empty, null)
    ];

    /// <summary>
    /// This runs before the handler and before the base step. Both then see FechaInicio and
    /// FechaFin already derived from Anio and Mes.
    /// </summary>
    public override Task OnPageHandlerExecutionAsync(
        Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context,
        Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutionDelegate next)
    {
        NormalizarPeriodo();
        return base.OnPageHandlerExecutionAsync(context, next);
    }

    /// <summary>
    /// El reporte de IVA cubre un periodo mensual: un mes o un año entero.
    ///
    /// Si no llegó el año, se toma del rango de fechas de la página, y el mes sólo cuando el rango
    /// cae en un mismo mes. Luego el rango de fechas se recalcula a partir del periodo.
    /// </summary>
    public void NormalizarPeriodo()
    {
        var hoy = DateTime.Today;
        // With no year given, the period comes from the date range. Example: 2024-03-01 to
        // 2024-03-31 gives Anio 2024 and Mes 3. 2024-01-01 to 2024-06-30 gives Anio 2024 and no
        // month, which means the whole year.
        if (Anio is null)
        {
            Anio = FechaInicio.Year;
            Mes = FechaInicio.Year != FechaFin.Year || FechaInicio.Month != FechaFin.Month
                ? null
                : FechaInicio.Month;
        }

        // A year before 2000 or after the current year becomes the current year. Mes is kept as it
        // is.
        if (Anio is not { } anio || anio < AnioMinimo || anio > hoy.Year)
        {
            anio = hoy.Year;
        }

        // A month outside 1 to 12 means the whole year.
        if (Mes is not (>= 1 and <= 12))
        {
            Mes = null;
        }

        var (desde, hasta) = TableroEmpresa.Periodo(anio, Mes, hoy);
        // The adjusted year is stored back, so a second call skips the block above and gives the
        // same range.
        Anio = anio;
        FechaInicio = desde;
        FechaFin = hasta;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Aviso = TempData?["Aviso"] as string;
        // CargarEmpresasAsync must run before AniosDelPeriodoAsync, which reads Empresas.
        NormalizarPeriodo();
        await CargarEmpresasAsync(ct);
        AniosPeriodo = await AniosDelPeriodoAsync(ct);
        if (VerEmpresa is { } empresa)
        {
            // Access to the company of the list is checked before anything is read for it.
            await Acceso.ExigirAsync(empresa, ct);
        }

        if (FiltrosValidos())
        {
            var filtro = Filtro();
            var seleccion = await _reporte.SeleccionarAsync(filtro, ct, ConsiderarNotas);
            var filas = ReporteIvaPorPeriodo.Calcular(seleccion);
            // Filas must be complete before CargarCierresAsync, which groups it by company.
            Filas = Importacion ? await _reporte.AgregarImportacionAsync(filas, filtro, ct) : filas;
            var cancelados = await _reporte.CanceladosAsync(seleccion, filtro, ConsiderarNotas, ct);
            Celdas = await _reporte.CeldasConRenglonesAsync(seleccion, cancelados, ct);

            SinTipoCambio = Filas.Sum(f => f.SinTipoCambio);
            Tarjetas = Pages.Reportes.Tarjetas.TarjetasIva.Armar(Filas, SinTipoCambio);

            await CargarCierresAsync(ct);

            if (HayListaElegida)
            {
                // The same selection and cancellations are passed on, so the list is built from
                // the same data as the grid.
                await CargarListaAsync(filtro, ct, seleccion, cancelados);
            }
        }

        // This runs even when the filters are invalid. Filas is then empty and it receives false.
        ComponerResumen(Filas.Count > 0);
    }

    /// <summary>Marca en qué meses ya hay declaración y en cuáles les cambiaron las cifras después.</summary>
    private async Task CargarCierresAsync(CancellationToken ct)
    {
        var cerrados = new HashSet<(int, int, int)>();
        var cambios = new HashSet<(int, int, int)>();

        // Each company's rows must hold at most one row per year and month. Otherwise the
        // ToDictionary that builds importaciones throws on the duplicate key. If Filas is empty,
        // both sets stay empty.
        foreach (var empresa in Filas.GroupBy(f => f.EmpresaId))
        {
            // The company's months are turned into first-of-month dates. The earliest and latest
            // become one query range for its closures. Example: rows for March and June 2024 give
            // 2024-03-01 to 2024-06-01.
            var desde = empresa.Min(f => new DateTime(f.Anio, f.Mes, 1));
            var hasta = empresa.Max(f => new DateTime(f.Anio, f.Mes, 1));

            var cierres = await _determinacion.CierresVigentesAsync(empresa.Key, desde, hasta, ct);
            // A company with no current closure in its range adds nothing to either set.
            if (cierres.Count == 0)
            {
                continue;
            }

            // Si la columna de cada mes suma el IVA de importación, la revisión del cierre
            // tiene que mirar lo mismo.
            var importaciones = Importacion
                ? empresa.ToDictionary(f => (f.Anio, f.Mes), f => f.ImportacionAcreditable)
                : null;
            var conCambios = await _cierre.MesesConCambiosTrasCierreAsync(
                empresa.Key, desde, hasta, cierres, ct, importaciones);
            // Only months with a current closure are marked. A month in conCambios that is not
            // closed is never flagged as changed.
            foreach (var grupo in empresa.Where(f => cierres.ContainsKey((f.Anio, f.Mes))))
            {
                cerrados.Add((grupo.EmpresaId, grupo.Anio, grupo.Mes));
                if (conCambios.Contains((grupo.Anio, grupo.Mes)))
                {
                    cambios.Add((grupo.EmpresaId, grupo.Anio, grupo.Mes));
                }
            }
        }

        // Both sets are replaced whole, so a second call starts fresh.
        MesesCerrados = cerrados;
        MesesConCambios = cambios;
    }

    public bool MesCerrado(IvaPorMes fila) => MesesCerrados.Contains((fila.EmpresaId, fila.Anio, fila.Mes));

    public bool CambiosTrasCierre(IvaPorMes fila)
        => MesesConCambios.Contains((fila.EmpresaId, fila.Anio, fila.Mes));

    /// <summary>La liga a la determinación del impuesto de la empresa y el mes.</summary>
    public string HrefDeterminacion(int empresaId, int anio, int mes)
        => $"/Reportes/DeterminacionIva?EmpresaId={empresaId}&Anio={anio}&Mes={mes}";

    /// <summary>
    /// Carga la lista de la celda elegida y lo que la acompaña: si el mes está cerrado, sus
    /// llegadas tarde; el RFC de la empresa, y la serie y el folio de cada comprobante.
    /// </summary>
    private async Task CargarListaAsync(
        Core.Reportes.FiltroReporte filtro,
        CancellationToken ct,
        Core.Reportes.SeleccionIva? seleccion = null,
        IReadOnlyDictionary<(int, int, int), IReadOnlyList<Core.Impuestos.Iva.RenglonIvaCfdi>>? cancelados = null)
    {
        // The ! operators rely on the caller having checked HayListaElegida, as OnGetAsync does.
        var empresa = VerEmpresa!.Value;
        var anio = VerAnio!.Value;
        var mes = VerMes!.Value;
        Lista = await _reporte.ListaCifraAsync(filtro, empresa, anio, mes,
            VerLado!.Value, VerCifra!.Value, ConsiderarNotas, ct, seleccion, cancelados);

        // Si ya se presentó la declaración de ese mes.
        ListaCerrada = await _determinacion.CierreVigenteAsync(empresa, anio, mes, ct) is not null;

        // Las llegadas tarde del mes cerrado, en un diccionario por comprobante.
        LlegadasTardeLista = ListaCerrada
            ? (await _cierre.LlegadasTardeAsync(empresa, anio, mes, ct))
                .ToDictionary(l => l.CfdiId)
            : new Dictionary<int, Core.Impuestos.Iva.LlegadaTarde>();
        // If the company is not in Empresas, the RFC is an empty string.
        RfcLista = Empresas.FirstOrDefault(e => e.Id == empresa)?.Rfc ?? string.Empty;

        // One receipt can add several rows, so its ids are made distinct before the lookup.
        var ids = Lista.Items.Select(i => i.Renglon.Renglon.CfdiId).Distinct().ToList();
        var registros = await Db.Cfdis.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Serie, c.Folio })
            .ToListAsync(ct);
        // La serie y el folio no hacen falta para entender la cifra. Con ellos el usuario
        // confirma que el renglón es la factura que tiene a la vista.
        SerieFolio = registros.ToDictionary(c => c.Id, c => string.Join("-", new[] { c.Serie, c.Folio }
            .Where(s => !string.IsNullOrWhiteSpace(s))));
    }

    /// <summary>
    /// Each use creates a new applier.
    /// </summary>
    private Core.Impuestos.Iva.AplicadorDecisionesIva Aplicador => new(Db, _decisiones);

    /// <summary>La decisión de un renglón, que llega del «Guardar» de ese renglón.</summary>
    public Task<IActionResult> OnPostDecisionAsync(
        int cfdiId,
        string? uuidFactura,
        bool? incluir,
        Core.Dominio.DestinoIva? destino,
        decimal? porcentaje,
        bool? fueraDelFactor,
        string? tratamiento,
        CancellationToken ct) => Protegido(async () =>
    {
        // Protegido has already checked HayListaElegida and the company access, so the ! operators
        // hold here.
        var resultado = await Aplicador.DecisionAsync(
            VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value, cfdiId, uuidFactura,
            incluir, destino, porcentaje, fueraDelFactor, tratamiento, UsuarioActual.Id(User), ct);

        if (resultado.FacturaNoDescargada)
        {
            return "La factura del pago no está descargada; el destino no se guardó.";
        }

        // Cambios counts what was saved, so zero means the values were already the same.
        return resultado.Cambios == 0 ? "No hubo nada que guardar." : "Guardado.";
    }, ct);

    public string? Aviso { get; private set; }

    /// <summary>Lo que dice la celda, como se lee: «IVA 16 %», «IVA de pagos».</summary>
    public static string Etiqueta(Core.Impuestos.Iva.CifraIva cifra) => cifra switch
    {
        Core.Impuestos.Iva.CifraIva.Iva16 => "IVA 16 %",
        Core.Impuestos.Iva.CifraIva.Iva8 => "IVA 8 %",
        Core.Impuestos.Iva.CifraIva.IvaOtras => "IVA otras tasas",
        Core.Impuestos.Iva.CifraIva.IvaNotas => "IVA de notas de crédito",
        Core.Impuestos.Iva.CifraIva.IvaPagos => "IVA de pagos",
        Core.Impuestos.Iva.CifraIva.IvaNeto => "IVA neto",
        Core.Impuestos.Iva.CifraIva.Ieps => "IEPS neto",
        Core.Impuestos.Iva.CifraIva.IvaRetenido => "IVA retenido",
        Core.Impuestos.Iva.CifraIva.IsrRetenido => "ISR retenido",
        Core.Impuestos.Iva.CifraIva.Base16 => "Base 16 %",
        Core.Impuestos.Iva.CifraIva.Base8 => "Base 8 %",
        Core.Impuestos.Iva.CifraIva.BaseOtras => "Base otras tasas",
        Core.Impuestos.Iva.CifraIva.Base0 => "Base tasa 0 %",
        Core.Impuestos.Iva.CifraIva.BaseExenta => "Base exenta",
        Core.Impuestos.Iva.CifraIva.BaseNotas => "Base de notas de crédito",
        Core.Impuestos.Iva.CifraIva.BaseNeta => "Base neta",
        _ => cifra.ToString()
    };

    /// <summary>Título de la lista: la celda, el lado, el mes y la empresa.</summary>
    public string TituloLista
        => HayListaElegida
            ? $"{Etiqueta(VerCifra!.Value)} · {(VerLado == Core.Impuestos.Iva.LadoIva.Emitido ? "Trasladado" : "Acreditable")}"
              + $" · {Pages.IndexModel.NombreMes(VerMes!.Value).ToLowerInvariant()} {VerAnio} · {RfcLista}"
            : string.Empty;

    /// <summary>Si la lista es por comprobante y no por concepto: el IEPS neto y el ISR retenido.</summary>
    public bool ListaPorCfdi
        => VerCifra is Core.Impuestos.Iva.CifraIva.Ieps or Core.Impuestos.Iva.CifraIva.IsrRetenido;

    /// <summary>Si la declaración de la lista se presentó y después le cambiaron algo.</summary>
    public bool ListaConCambios => ListaCerrada && VerMes is { } mes
        && VerEmpresa is { } empresa && VerAnio is { } anio
        && MesesConCambios.Contains((empresa, anio, mes));

    /// <summary>El mes de la lista, como se escribe: «julio 2026».</summary>
    public string MesListaEtiqueta
        => HayListaElegida ? $"{Pages.IndexModel.NombreMes(VerMes!.Value)} {VerAnio}" : string.Empty;

    /// <summary>Si la lista es del lado recibido.</summary>
    public bool ListaRecibida => VerLado == Core.Impuestos.Iva.LadoIva.Recibido;

    /// <summary>A dónde llega el «Guardar» masivo: a esta misma tabla, conservando los parámetros.</summary>
    public string AccionMasivo => HayListaElegida
        ? RutaPagina + "?" + ParametrosLista(VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value, VerLado!.Value, VerCifra!.Value, VerEstado)
          + "&handler=Masivo"
        : string.Empty;

    /// <summary>El tipo de comprobante, como se lee.</summary>
    public static string EtiquetaTipo(string tipo) => tipo switch
    {
        "I" => "Factura",
        "E" => "Nota de crédito",
        "P" => "Pago",
        _ => tipo
    };

    /// <summary>La liga de una celda a su lista, o nula si la celda no tiene renglones.</summary>
    public string? HrefCelda(IvaPorMes fila, Core.Impuestos.Iva.LadoIva lado, Core.Impuestos.Iva.CifraIva cifra)
    {
        // A cell with no rows gets no link.
        if (!Celdas.Contains(new CeldaIva(fila.EmpresaId, fila.Anio, fila.Mes, lado, cifra)))
        {
            return null;
        }

        // The link opens in the default state, which ParametrosLista leaves out of the query.
        return RutaPagina + "?" + ParametrosLista(fila.EmpresaId, fila.Anio, fila.Mes, lado, cifra, default) + "#lista-iva";
    }

    /// <summary>La cifra de una celda, con su liga a la lista cuando tiene renglones.</summary>
    public IHtmlContent Celda(decimal valor, IvaPorMes fila, bool trasladado, Core.Impuestos.Iva.CifraIva cifra)
    {
        // N2 formats with the current culture.
        var texto = valor.ToString("N2");
        var lado = trasladado ? Core.Impuestos.Iva.LadoIva.Emitido : Core.Impuestos.Iva.LadoIva.Recibido;
        var href = HrefCelda(fila, lado, cifra);
        if (href is null)
        {
            return new HtmlString(texto);
        }

        // TagBuilder encodes the href and the text.
        var liga = new TagBuilder("a");
        liga.Attributes["href"] = href;
        liga.AddCssClass("dx-celda-liga");
        if (EsCeldaElegida(fila, lado, cifra))
        {
            liga.AddCssClass("dx-celda-elegida");
            liga.Attributes["aria-current"] = "true";
        }

        liga.InnerHtml.Append(texto);
        return liga;
    }

    public bool EsCeldaElegida(IvaPorMes fila, Core.Impuestos.Iva.LadoIva lado, Core.Impuestos.Iva.CifraIva cifra)
        => HayListaElegida
           && VerEmpresa == fila.EmpresaId
           && VerAnio == fila.Anio
           && VerMes == fila.Mes
           && VerLado == lado
           && VerCifra == cifra;

    public string HrefEstadoLista(EstadoListaCifra estado)
        => RutaPagina + "?" + ParametrosLista(VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value, VerLado!.Value, VerCifra!.Value, estado)
           + "#lista-iva";

    /// <summary>Los parámetros de la lista, junto con los de los filtros de la página.</summary>
    private string ParametrosLista(
        int empresa, int anio, int mes, Core.Impuestos.Iva.LadoIva lado, Core.Impuestos.Iva.CifraIva cifra, EstadoListaCifra estado)
    {
        var partes = new List<string>
        {
            PdfQuery,
            $"VerEmpresa={empresa}",
            $"VerAnio={anio}",
            $"VerMes={mes}",
            $"VerLado={lado}",
            $"VerCifra={cifra}"
        };
        // The default state is omitted. Binding an absent VerEstado gives that same default back.
        if (estado != default)
        {
            partes.Add($"VerEstado={estado}");
        }

        return string.Join("&", partes);
    }

    /// <summary>
    /// Repeated ids count once.
    /// </summary>
    public bool UnaSolaEmpresa => EmpresaIds.Distinct().Count() == 1;

    /// <summary>El IVA de importación de la fila; con una sola empresa, con su liga a la determinación.</summary>
    public IHtmlContent CifraImportacion(IvaPorMes fila)
    {
        var texto = fila.ImportacionAcreditable.ToString("N2");
        // Zero, or more than one company, gives plain text with no link.
        if (fila.ImportacionAcreditable == 0m || !UnaSolaEmpresa)
        {
            return new HtmlString(texto);
        }

        var liga = new TagBuilder("a");
        liga.Attributes["href"] = LigasIva.Determinacion(fila);
        liga.InnerHtml.Append(texto);
        return liga;
    }

    /// <summary>Un cambio en lote, que llega del «Guardar» de la barra que se muestra sobre la lista.
    ///
    /// Con <paramref name="todosFiltrados"/> se aplica a todos los renglones de la lista filtrada;
    /// si no, sólo a los de los comprobantes elegidos.</summary>
    public Task<IActionResult> OnPostMasivoAsync(
        List<int>? cfdiIds,
        bool todosFiltrados,
        bool? incluir,
        Core.Dominio.DestinoIva? destino,
        decimal? porcentaje,
        bool? fueraDelFactor,
        string? tratamiento,
        CancellationToken ct) => Protegido(async () =>
    {
        var renglones = await RenglonesMasivoAsync(cfdiIds, todosFiltrados, ct);
        var resultado = await Aplicador.MasivoAsync(
            VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value, renglones,
            incluir, destino, porcentaje, fueraDelFactor, tratamiento, UsuarioActual.Id(User), ct);

        // The first two states come before any save. Otherwise Cambiados tells whether anything
        // was saved.
        return resultado.Estado switch
        {
            Core.Impuestos.Iva.EstadoMasivoIva.SinCambioElegido => "No elegiste ningún cambio.",
            Core.Impuestos.Iva.EstadoMasivoIva.SinRenglones => "No hay renglones para cambiar.",
            _ => resultado.Cambiados == 0 ? "No se guardó ningún cambio." : $"Se guardaron {resultado.Cambiados} cambios."
        };
    }, ct);

    /// <summary>Los renglones a los que se aplica el cambio en lote: los de la lista con el estado
    /// elegido, sin los de comprobantes sin conceptos conocidos, y si no se pidieron todos, sólo los
    /// de los comprobantes elegidos.</summary>
    private async Task<List<Core.Impuestos.Iva.RenglonIva>> RenglonesMasivoAsync(
        List<int>? cfdiIds, bool todosFiltrados, CancellationToken ct)
    {
        // IEPS and ISR lists are per receipt, not per concept, so the bulk change gets no rows.
        if (ListaPorCfdi)
        {
            return [];
        }

        var lista = await ListaElegidaAsync(ct);
        // The rows are taken from the list the server rebuilds, with the state shown on screen.
        // Rows grouped as having no known concepts are left out.
        var renglones = lista.Filtrar(VerEstado).Where(i => i.Grupo != GrupoItemCifra.SinConceptosConocidos)
            .Select(i => i.Renglon.Renglon);
        if (!todosFiltrados)
        {
            var pedidos = cfdiIds!.ToHashSet();
            // Ids posted for receipts that are not in that list are ignored.
            renglones = renglones.Where(r => pedidos.Contains(r.CfdiId));
        }

        return renglones.ToList();
    }

    /// <summary>La misma lista que muestra la pantalla, leída de la misma forma. El servidor no puede
    /// creer lo que elige el navegador.</summary>
    private Task<Core.Reportes.ListaCifraIva> ListaElegidaAsync(CancellationToken ct)
        => _reporte.ListaCifraAsync(Filtro(), VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value,
            VerLado!.Value, VerCifra!.Value, ConsiderarNotas, ct);

    /// <summary>
    /// Ejecuta una acción sobre la lista elegida. Si la petición llega con
    /// <c>X-Requested-With: fetch</c>, responde JSON con el mensaje; si no, lo deja en TempData y
    /// vuelve a la lista.
    ///
    /// <paramref name="accion"/> devuelve el mensaje que se muestra. Sus errores de validación
    /// llegan como <see cref="ArgumentException"/> o <see cref="InvalidOperationException"/>.
    /// </summary>
    private async Task<IActionResult> Protegido(Func<Task<string>> accion, CancellationToken ct)
    {
        // If no cell is chosen, there is no list to act on and no page to return to.
        if (!HayListaElegida)
        {
            return BadRequest("Falta la celda de la lista.");
        }

        await Acceso.ExigirAsync(VerEmpresa!.Value, ct);

        // HttpContext can be null when the page is built outside a request, and then the request
        // counts as not fetch.
        var esFetch = HttpContext?.Request.Headers["X-Requested-With"].ToString() == "fetch";

        try
        {
            var mensaje = await accion();
            if (esFetch)
            {
                return new JsonResult(new { ok = true, mensaje });
            }

            // OnGetAsync reads this back into Aviso after the redirect.
            TempData["Aviso"] = mensaje;
        }
        catch (UnauthorizedAccessException)
        {
            return Forbid();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            if (esFetch)
            {
                return new JsonResult(new { ok = false, mensaje = ex.Message });
            }

            TempData["Aviso"] = ex.Message;
        }

        // The redirect keeps the same cell and state and jumps to the list anchor.
        return Redirect(RutaPagina + "?" + ParametrosLista(
            VerEmpresa!.Value, VerAnio!.Value, VerMes!.Value, VerLado!.Value, VerCifra!.Value, VerEstado) + "#lista-iva");
    }

    [BindProperty(SupportsGet = true)] public int? VerEmpresa { get; set; }
    [BindProperty(SupportsGet = true)] public int? VerAnio { get; set; }
    [BindProperty(SupportsGet = true)] public int? VerMes { get; set; }
    [BindProperty(SupportsGet = true)] public Core.Impuestos.Iva.LadoIva? VerLado { get; set; }
    [BindProperty(SupportsGet = true)] public Core.Impuestos.Iva.CifraIva? VerCifra { get; set; }

    /// <summary>Si la URL eligió una celda completa: empresa, año, mes, lado y cifra.</summary>
    public bool HayListaElegida => VerEmpresa is not null && VerAnio is not null && VerMes is not null
        && VerLado is not null && VerCifra is not null;

    /// <summary>
    /// This is not nullable, so an absent value binds as the default state.
    /// </summary>
    [BindProperty(SupportsGet = true)] public EstadoListaCifra VerEstado { get; set; }

    /// <summary>Cómo se llama el archivo del reporte: el mes cuando hay uno, el año cuando no.</summary>
    private string NombreArchivo => Mes is { } mes ? $"reporte-iva-{Anio}-{mes:D2}" : $"reporte-iva-{Anio}";

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        // The period is normalized here too, so the file uses the same period as the page.
        NormalizarPeriodo();
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }

        var filas = await _reporte.GenerarAsync(Filtro(), ct, ConsiderarNotas, Importacion);
        var subtitulo = await SubtituloConNotasAsync(ct);

        var tablas = new List<DescargaXML.Core.Pdf.TablaPdf>
        {
            TablasPdfReportes.Iva(filas, subtitulo, ConsiderarNotas, Importacion),
            TablasPdfReportes.IvaBases(filas, subtitulo, ConsiderarNotas),
        };

        var pdf = DescargaXML.Core.Pdf.GeneradorPdfReporte.Generar(tablas);
        return File(pdf, "application/pdf", $"{NombreArchivo}.pdf");
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        NormalizarPeriodo();
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }

        // Unlike the PDF, the Excel file also needs the selection itself for the detail sheet.
        var seleccion = await _reporte.SeleccionarAsync(Filtro(), ct, ConsiderarNotas, true);
        var filas = ReporteIvaPorPeriodo.Calcular(seleccion);
        if (Importacion)
        {
            filas = await _reporte.AgregarImportacionAsync(filas, Filtro(), ct);
        }

        var subtitulo = await SubtituloConNotasAsync(ct);

        var tablas = new[]
        {
            ("IVA", TablasPdfReportes.Iva(filas, subtitulo, ConsiderarNotas, Importacion)),
            ("Bases de IVA", TablasPdfReportes.IvaBases(filas, subtitulo, ConsiderarNotas))
        };

        // There is one detail row per receipt in the selection.
        var detalle = seleccion.Cfdis.Select(c => DetalleCfdiExcel.Crear(
            c, (string?)null, c.FechaFlujo())).ToList();

        return ArchivoExcel(GeneradorExcelReporte.Generar(tablas, detalle, false), $"{NombreArchivo}.xlsx");
    }

    /// <summary>La tabla de IVA del periodo, como va en el PDF.</summary>
    public async Task<DescargaXML.Core.Pdf.TablaPdf> ConstruirTablaPdfAsync(CancellationToken ct)
    {
        // This does not rely on a handler having normalized the period first.
        NormalizarPeriodo();
        var filas = await _reporte.GenerarAsync(Filtro(), ct, ConsiderarNotas, Importacion);
        var subtitulo = await SubtituloConNotasAsync(ct);
        return TablasPdfReportes.Iva(filas, subtitulo, ConsiderarNotas, Importacion);
    }

    /// <summary>El subtítulo del PDF y el Excel: el periodo, con una leyenda cuando se dejaron fuera
    /// las notas de crédito del cálculo.</summary>
    private async Task<string> SubtituloConNotasAsync(CancellationToken ct)
    {
        var subtitulo = await SubtituloPdfAsync(ct);
        return ConsiderarNotas ? subtitulo : subtitulo + " · Sin notas de crédito";
    }

    /// <summary>Los años que se pueden filtrar: del primero con registros al año en curso.</summary>
    private async Task<IReadOnlyList<int>> AniosDelPeriodoAsync(CancellationToken ct)
    {
        var hoy = DateTime.Today.Year;
        var ids = Empresas.Select(e => e.Id).ToList();
        // With no companies there is no query, and the list starts at the current year.
        DateTime? desde = ids.Count == 0
            ? null
            : await Db.Cfdis.AsNoTracking().Where(c => ids.Contains(c.EmpresaId))
                .OrderBy(c => c.Fecha).Select(c => (DateTime?)c.Fecha).FirstOrDefaultAsync(ct);
        var primero = desde.HasValue ? desde.Value.Year : hoy;
        // A receipt dated after the current year does not push the start past today.
        var inicio = Math.Min(primero, hoy);
        if (Anio is { } elegido)
        {
            // A chosen year earlier than the first receipt still appears. NormalizarPeriodo keeps
            // it at 2000 or later.
            inicio = Math.Min(inicio, elegido);
        }

        // The list is newest first. Example: a start of 2021 with a current year of 2024 gives
        // 2024, 2023, 2022, 2021.
        return Enumerable.Range(inicio, hoy - inicio + 1).Reverse().ToList();
    }
}
