using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Exportacion;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>
/// Every handler on this page needs the administrator policy.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class IndexModel : PageModel
{
    private readonly ConfiguracionJobService _servicio;
    private readonly ServicioValoresInfonavit _valores;
    private readonly ResumenAlmacen _almacen;
    private readonly IBackgroundJobClient _jobs;

    public IndexModel(ConfiguracionJobService servicio, ServicioValoresInfonavit valores, ResumenAlmacen almacen, IBackgroundJobClient jobs)
    {
        _servicio = servicio;
        _valores = valores;
        _almacen = almacen;
        _jobs = jobs;
    }

    /// <summary>
    /// Con cuáles campos se arma el nombre del archivo descargado y en qué orden.
    /// </summary>
    public List<CampoNombreArchivoVista> CamposNombreArchivo { get; private set; } = [];

    /// <summary>
    /// Los valores del INFONAVIT capturados.
    /// </summary>
    public IReadOnlyList<ValorInfonavit> ValoresInfonavit { get; private set; } = [];

    [BindProperty]
    [Range(1, 24, ErrorMessage = "El intervalo debe ser entre 1 y 24 horas.")]
    public int IntervaloHoras { get; set; } = 24;

    [BindProperty]
    [Range(1, 30, ErrorMessage = "La ventana debe ser entre 1 y 30 días.")]
    public int VentanaDias { get; set; } = 2;

    /// <summary>
    /// De las 00:00 a las 23:00.
    /// </summary>
    public IReadOnlyList<SelectListItem> OpcionesHora { get; } = Enumerable.Range(0, 24)
        .Select(hora => new SelectListItem($"{hora:00}:00", hora.ToString(CultureInfo.InvariantCulture)))
        .ToList();

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraConstancia { get; set; } = 7;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraOpinion { get; set; } = 7;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraOpinionImss { get; set; } = 8;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraBuzonTributario { get; set; } = 9;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraDeclaraciones { get; set; } = 7;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraDiot { get; set; } = 7;

    [BindProperty, Range(0, 23, ErrorMessage = "La hora debe ser de 0 a 23.")]
    public int HoraAnual { get; set; } = 7;

    /// <summary>
    /// Unlike the other hours, this one has no Range attribute; OnPostHorariosAsync checks its
    /// range.
    /// </summary>
    [BindProperty]
    public int HoraContabilidadElectronica { get; set; } = 7;

    /// <summary>
    /// Día de la semana (0 a 6) y hora de la revisión semanal de pendientes.
    /// </summary>
    [BindProperty]
    public int DiaPendientes { get; set; }

    [BindProperty]
    public int HoraPendientes { get; set; } = 6;

    /// <summary>
    /// Día y hora de la consulta semanal al Visor SAT.
    /// </summary>
    [BindProperty]
    public int DiaVisorSat { get; set; } = 1;

    [BindProperty]
    public int HoraVisorSat { get; set; } = 7;

    /// <summary>
    /// Hora de los pendientes recurrentes.
    /// </summary>
    [BindProperty]
    public int HoraDespacho { get; set; } = 6;

    /// <summary>
    /// Los campos marcados en el formulario del nombre de archivo, en el orden en que llegan.
    /// </summary>
    [BindProperty]
    public List<string> CamposSeleccionados { get; set; } = [];

    [BindProperty]
    public ConceptoValorInfonavit ConceptoValor { get; set; } = ConceptoValorInfonavit.Umi;

    [BindProperty]
    public DateOnly? DesdeValor { get; set; }

    [BindProperty]
    public DateOnly? HastaValor { get; set; }

    [BindProperty]
    public decimal? Valor { get; set; }

    public ResumenAlmacenDatos? Almacen { get; private set; }

    /// <summary>
    /// Cuántos meses se conservan los PDF; vacío es sin plazo.
    /// </summary>
    [BindProperty]
    public int? MesesConservarPdf { get; set; }

    /// <summary>
    /// El título y los renglones van aquí para que la página y la prueba digan lo mismo: el usuario actúa según lo que lee en ellos.
    /// </summary>
    public const string TituloXmlPorRecuperar = "XML que no se pudieron pasar al almacén";

    public const string TextoXmlPorRecuperar =
        "No se encontraron en el almacén. Vuelve a descargar estos periodos desde Descargas del SAT para recuperarlos.";

    public const string TituloXmlConservados = "XML viejos conservados";

    public const string TextoXmlConservados =
        "Revísalos a mano: no tienen una copia comprobada en el almacén. El vaciado los deja aquí y no los borra.";

    public string? Aviso { get; private set; }

    /// <summary>
    /// A qué sección pertenece el aviso, para ponerlo junto al formulario que lo produjo. Null cuando el aviso no viene de ninguno.
    /// </summary>
    public string? AvisoSeccion { get; private set; }

    /// <summary>
    /// Las secciones de la página, en el orden en que se muestran.
    /// </summary>
    public static readonly IReadOnlyList<string> Secciones =
        ["descarga", "horarios", "revisiones", "almacen", "otras"];

    /// <summary>
    /// El aviso va arriba de todo sólo cuando no pertenece a ninguna sección conocida.
    /// </summary>
    public bool AvisoArriba => Aviso is not null &&
        (AvisoSeccion is null || !Secciones.Contains(AvisoSeccion));

    /// <summary>
    /// Si la sección indicada muestra el aviso.
    /// </summary>
    public bool AvisoEn(string seccion) => Aviso is not null && AvisoSeccion == seccion;

    public async Task OnGetAsync(CancellationToken ct)
    {
        // TempData values are read once after the redirect from Volver and then cleared, so a
        // later reload shows no notice.
        Aviso = TempData["Aviso"] as string;
        AvisoSeccion = TempData.TryGetValue("AvisoSeccion", out var sec) ? sec as string : null;
        var config = await _servicio.ObtenerAsync(ct);
        IntervaloHoras = config.IntervaloHoras;
        VentanaDias = config.VentanaDias;
        HoraConstancia = config.HoraConstancia;
        HoraOpinion = config.HoraOpinion;
        HoraOpinionImss = config.HoraOpinionImss;
        HoraBuzonTributario = config.HoraBuzonTributario;
        HoraDeclaraciones = config.HoraDeclaraciones;
        HoraDiot = config.HoraDiot;
        HoraAnual = config.HoraAnual;
        HoraContabilidadElectronica = config.HoraContabilidadElectronica;
        DiaPendientes = config.DiaPendientes;
        HoraPendientes = config.HoraPendientes;
        DiaVisorSat = config.DiaVisorSat;
        HoraVisorSat = config.HoraVisorSat;
        UrlListaEfos = config.UrlListaEfos;
        HoraDespacho = config.HoraDespacho;
        MesesConservarPdf = config.MesesConservarPdf;
        Almacen = await _almacen.ObtenerAsync(ct);
        var estructura = await _servicio.ObtenerEstructuraNombreAsync(ct);
        CamposNombreArchivo = ArmarVista(estructura);
        ValoresInfonavit = await _valores.ListarAsync(ct);
    }

    /// <summary>
    /// La dirección de la lista 69-B del SAT. Se valida al guardar: una dirección sin el esquema se rechaza en la pantalla.
    /// </summary>
    [BindProperty]
    [System.ComponentModel.DataAnnotations.Url(ErrorMessage = "Escribe una dirección completa (http:// o https://).")]
    public string? UrlListaEfos { get; set; }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // The page is shown again with the posted values and validation messages instead of
        // redirecting.
        if (!ModelState.IsValid)
        {
            var intervalo = IntervaloHoras;
            var ventana = VentanaDias;
            await OnGetAsync(ct);
            IntervaloHoras = intervalo;
            VentanaDias = ventana;
            return Page();
        }

        // Only the interval and the window are saved here. Every other setting on the page has its
        // own handler.
        await _servicio.GuardarAsync(IntervaloHoras, VentanaDias, UsuarioId(), ct);
        return Volver("descarga", "Configuración guardada. La próxima corrida del job diario usará estos valores.");
    }

    /// <summary>
    /// Guarda los campos marcados del nombre de archivo, en su orden; los textos que no son un campo conocido se ignoran.
    /// </summary>
    public async Task<IActionResult> OnPostNombreArchivoAsync(CancellationToken ct)
    {
        // Order follows the order the checkboxes were posted. Strings that don't parse as a
        // CampoNombreArchivo are dropped, and an empty list is still saved.
        var estructura = (CamposSeleccionados ?? [])
            .Select(texto => Enum.TryParse<CampoNombreArchivo>(texto, out var campo) ? (CampoNombreArchivo?)campo : null)
            .Where(campo => campo.HasValue)
            .Select(campo => campo!.Value)
            .ToList();
        await _servicio.GuardarEstructuraNombreAsync(estructura, UsuarioId(), ct);
        return Volver("descarga", "Estructura del nombre de archivo guardada.");
    }

    public async Task<IActionResult> OnPostHorariosAsync(CancellationToken ct)
    {
        var usuarioId = UsuarioId();
        var horarios = HorariosCapturados(usuarioId, ct);
        // All hours are checked before any is saved, so one bad hour leaves every schedule
        // unchanged. This check also covers HoraContabilidadElectronica, which has no Range
        // attribute.
        if (horarios.Any(horario => horario.Hora is < 0 or > 23))
        {
            return Volver("horarios", "La hora debe ser de 0 a 23. No se guardó ningún horario.");
        }

        var config = await _servicio.ObtenerAsync(ct);
        // Only the hours that differ from the stored configuration are written. A form sent back
        // with no changes writes nothing.
        var cambios = horarios.Where(horario => horario.Hora != horario.Actual(config)).ToList();
        if (cambios.Count == 0)
        {
            return Volver("horarios", "No cambió ningún horario.");
        }

        // Saves run one after another, so if one throws, the ones before it stay saved.
        foreach (var cambio in cambios)
        {
            await cambio.Guardar(cambio.Hora);
        }

        var nombres = string.Join(", ", cambios.Select(cambio => $"{cambio.Nombre} ({cambio.Hora:00}:00)"));
        return Volver("horarios", $"Horarios guardados: {nombres}.");
    }

    /// <summary>
    /// Cada horario del formulario: su nombre, la hora escrita, dónde se lee la actual y cómo se guarda.
    /// </summary>
    private IReadOnlyList<HorarioPortal> HorariosCapturados(int? usuarioId, CancellationToken ct) =>
    [
        new("Constancia de situación fiscal", HoraConstancia, config => config.HoraConstancia,
            hora => _servicio.GuardarHoraConstanciaAsync(hora, usuarioId, ct)),
        new("Opinión de cumplimiento", HoraOpinion, config => config.HoraOpinion,
            hora => _servicio.GuardarHoraOpinionAsync(hora, usuarioId, ct)),
        new("Opinión del IMSS", HoraOpinionImss, config => config.HoraOpinionImss,
            hora => _servicio.GuardarHoraOpinionImssAsync(hora, usuarioId, ct)),
        new("Buzón Tributario", HoraBuzonTributario, config => config.HoraBuzonTributario,
            hora => _servicio.GuardarHoraBuzonTributarioAsync(hora, usuarioId, ct)),
        new("Declaraciones mensuales", HoraDeclaraciones, config => config.HoraDeclaraciones,
            hora => _servicio.GuardarHoraDeclaracionesAsync(hora, usuarioId, ct)),
        new("DIOT", HoraDiot, config => config.HoraDiot,
            hora => _servicio.GuardarHoraDiotAsync(hora, usuarioId, ct)),
        new("Declaración anual", HoraAnual, config => config.HoraAnual,
            hora => _servicio.GuardarHoraAnualAsync(hora, usuarioId, ct)),
        new("Contabilidad electrónica", HoraContabilidadElectronica, config => config.HoraContabilidadElectronica,
            hora => _servicio.GuardarHoraContabilidadElectronicaAsync(hora, usuarioId, ct)),
    ];

    public async Task<IActionResult> OnPostPendientesAsync(CancellationToken ct)
    {
        // This handler doesn't read ModelState, so the day and hour ranges are checked by hand.
        // The day is 0 to 6.
        if (DiaPendientes is < 0 or > 6)
        {
            return Volver("revisiones", "Elige un día de la semana.");
        }
        if (HoraPendientes is < 0 or > 23)
        {
            return Volver("revisiones", "La hora debe ser de 0 a 23.");
        }

        await _servicio.GuardarProgramaPendientesAsync(DiaPendientes, HoraPendientes, UsuarioId(), ct);
        return Volver("revisiones", "Revisión semanal de pendientes guardada.");
    }

    /// <summary>
    /// Cuándo consulta el sistema al Visor SAT. Se guarda sola, con su propio formulario, igual que la revisión de pendientes.
    /// </summary>
    public async Task<IActionResult> OnPostVisorSatAsync(CancellationToken ct)
    {
        // The same hand checks as the weekly review, for the same reason.
        if (DiaVisorSat is < 0 or > 6)
        {
            return Volver("revisiones", "Elige un día de la semana.");
        }
        if (HoraVisorSat is < 0 or > 23)
        {
            return Volver("revisiones", "La hora debe ser de 0 a 23.");
        }

        await _servicio.GuardarProgramaVisorSatAsync(DiaVisorSat, HoraVisorSat, UsuarioId(), ct);
        return Volver("revisiones", "Consulta semanal del Visor SAT guardada.");
    }

    public async Task<IActionResult> OnPostListaEfosAsync(CancellationToken ct)
    {
        // [Url] passes a null value, so a blank address is caught here first with its own message.
        if (string.IsNullOrWhiteSpace(UrlListaEfos))
        {
            return Volver("revisiones", "Escribe la dirección de la lista 69-B (http:// o https://).");
        }
        if (!ModelState.IsValid)
        {
            return Volver("revisiones", "Escribe una dirección completa (http:// o https://).");
        }

        try
        {
            await _servicio.GuardarUrlListaEfosAsync(UrlListaEfos, UsuarioId(), ct);
        }
        catch (ArgumentException ex)
        {
            return Volver("revisiones", ex.Message);
        }
        return Volver("revisiones", "Guardado.");
    }

    public async Task<IActionResult> OnPostDespachoAsync(CancellationToken ct)
    {
        // No Range attribute guards HoraDespacho, so this is its only range check.
        if (HoraDespacho is < 0 or > 23)
        {
            return Volver("revisiones", "La hora debe ser de 0 a 23.");
        }

        await _servicio.GuardarHoraDespachoAsync(HoraDespacho, UsuarioId(), ct);
        return Volver("revisiones", "Hora de los pendientes recurrentes guardada.");
    }

    /// <summary>
    /// Todos los campos que el sistema sabe armar en un nombre, marcando cuáles están activados. Los activados salen primero, en su orden; los desactivados después, en el orden en que los define la enumeración, para poder activarlos.
    /// </summary>
    private static List<CampoNombreArchivoVista> ArmarVista(IReadOnlyList<CampoNombreArchivo> estructura)
    {
        // Set used only to mark which entries are active.
        var seleccionados = estructura.ToHashSet();
        // Except yields the enum values not already active, in declaration order, so an inactive
        // field can be switched on from the list.
        var desactivados = Enum.GetValues<CampoNombreArchivo>().Except(estructura);
        return estructura
            .Concat(desactivados)
            .Select(campo => new CampoNombreArchivoVista(campo, Etiqueta(campo), Ejemplo(campo), seleccionados.Contains(campo)))
            .ToList();
    }

    /// <summary>
    /// Enum values with no label here show their enum name.
    /// </summary>
    private static string Etiqueta(CampoNombreArchivo campo) => campo switch
    {
        CampoNombreArchivo.RfcEmisor => "RFC emisor",
        CampoNombreArchivo.RfcReceptor => "RFC receptor",
        CampoNombreArchivo.Serie => "Serie",
        CampoNombreArchivo.Folio => "Folio",
        CampoNombreArchivo.Uuid => "UUID",
        CampoNombreArchivo.TipoComprobante => "Tipo de comprobante",
        CampoNombreArchivo.Estatus => "Estatus (Vigente/Cancelado)",
        _ => campo.ToString(),
    };

    /// <summary>
    /// Enum values with no example here show an empty example.
    /// </summary>
    private static string Ejemplo(CampoNombreArchivo campo) => campo switch
    {
        CampoNombreArchivo.RfcEmisor => "EEE050505EE5",
        CampoNombreArchivo.RfcReceptor => "AAA010101AAA",
        CampoNombreArchivo.Serie => "A",
        CampoNombreArchivo.Folio => "1234",
        CampoNombreArchivo.Uuid => "5F3A1C2B-7890-4DEF-AB12-C3D4E5F6A7B8",
        CampoNombreArchivo.TipoComprobante => "I",
        CampoNombreArchivo.Estatus => "Vigente",
        _ => string.Empty,
    };

    public async Task<IActionResult> OnPostPlazoPdfAsync(CancellationToken ct)
    {
        // A null value matches neither relational pattern, so an empty field passes and is saved
        // as "no term". Only 0, negative numbers and values above 120 are rejected.
        if (MesesConservarPdf is < 1 or > 120)
        {
            return Volver("almacen", "El plazo debe ser de 1 a 120 meses, o vacío.");
        }

        await _servicio.GuardarMesesConservarPdfAsync(MesesConservarPdf, UsuarioId(), ct);
        return Volver("almacen", MesesConservarPdf is null
            ? "Sin plazo: no se borra ningún PDF."
            : "Plazo de los PDF guardado.");
    }

    /// <summary>
    /// Pone en cola la revisión del almacén; al terminar actualiza la tarjeta y los PDF faltantes por empresa.
    /// </summary>
    public IActionResult OnPostRevisarAlmacen()
    {
        // Hangfire stores this call and runs it later, outside the request, so the request token
        // can't be used. Hangfire replaces a CancellationToken argument with its own job token
        // when the job runs. The handler returns right away, and the storage card changes only
        // after the job finishes.
        _jobs.Enqueue<DescargaXML.Core.Almacen.RevisionAlmacenJob>(j =>
            j.EjecutarAsync(CancellationToken.None));
        return Volver("almacen", "Revisión del almacén en cola. Tarda unos minutos y actualiza la tarjeta y los PDF faltantes por empresa.");
    }

    /// <summary>
    /// Tamaño legible: MB con un decimal a partir de 1 MB; por debajo, KB redondeados hacia arriba.
    /// </summary>
    public static string TamanoLegible(long bytes)
    {
        // 1_048_576 is 1024 × 1024. For example, 1_572_864 bytes gives "1.5 MB" and 1_048_575
        // bytes gives "1024 KB". Anything from 1 to 1024 bytes rounds up to "1 KB", and 0 gives "0
        // KB".
        var es = CultureInfo.GetCultureInfo("es-MX");
        return bytes >= 1_048_576
            ? (bytes / 1_048_576.0).ToString("0.0", es) + " MB"
            : Math.Ceiling(bytes / 1024.0).ToString("0", es) + " KB";
    }

    /// <summary>
    /// Returns an empty string when both counts are zero. "CFDI" has one form for singular and
    /// plural, while retenciones needs its own singular.
    /// </summary>
    public static string TextoConteoXml(MesXmlPorRecuperar mes)
    {
        var partes = new List<string>();
        if (mes.Cfdi > 0)
        {
            partes.Add($"{mes.Cfdi} CFDI");
        }
        if (mes.Retenciones > 0)
        {
            partes.Add(mes.Retenciones == 1 ? "1 retención" : $"{mes.Retenciones} retenciones");
        }
        return string.Join(" y ", partes);
    }

    /// <summary>
    /// Only 1 takes the singular, so 0 reads "y 0 meses más".
    /// </summary>
    public static string TextoMesesMas(int n) => n == 1 ? "y 1 mes más" : $"y {n} meses más";

    /// <summary>
    /// El conteo y los motivos del mes en un solo renglón.
    /// </summary>
    public static string TextoMotivosXml(MesXmlConservado mes) =>
        $"{mes.Cantidad} XML: {string.Join(", ", mes.Motivos.Select(m => $"{m.Motivo} ({m.Cantidad})"))}";

    /// <summary>
    /// Date and hour in 24-hour form, es-MX formatting.
    /// </summary>
    public static string FechaMexico(DateTime utc) =>
        HoraMexico.DesdeUtc(utc).ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-MX"));

    public static string FechaSola(DateTime utc) =>
        HoraMexico.DesdeUtc(utc).ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-MX"));

    public async Task<IActionResult> OnPostValorInfonavitAsync(CancellationToken ct)
    {
        // HastaValor may stay empty for a value with no end date.
        if (DesdeValor is null || Valor is null)
        {
            return Volver("otras", "Captura la fecha inicial y el valor.");
        }

        // GuardarAsync returns a message when it rejects the value and null when it saves it.
        var error = await _valores.GuardarAsync(ConceptoValor, DesdeValor.Value, HastaValor, Valor.Value, ct);
        return Volver("otras", error ?? "Valor del INFONAVIT guardado.");
    }

    /// <summary>
    /// Null when the claim is missing or not a number. Saves still go ahead with a null user.
    /// </summary>
    private int? UsuarioId() => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    private RedirectToPageResult Volver(string seccion, string aviso)
    {
        TempData["Aviso"] = aviso;
        TempData["AvisoSeccion"] = seccion;
        // Post/Redirect/Get means a reload doesn't post the form again. The notice travels in
        // TempData because the redirect drops the model. The section name is sent as the URL
        // fragment, so the browser returns to the form that posted.
        return RedirectToPage(null, null, null, seccion);
    }
}
