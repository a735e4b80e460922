using System.ComponentModel.DataAnnotations;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Servicios;
using DescargaXML.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Web.Pages.Cfdis;

public class CargarModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ImportadorXml _importador;
    private readonly CargadorDalriren _cargador;
    private readonly IAvisoPendientes? _avisoPendientes;
    private readonly TimeProvider _reloj;
    private AccesoEmpresas? _acceso;

    [BindProperty]
    public List<IFormFile> Archivos { get; set; } = [];

    public SelectList Empresas { get; private set; } = new(Array.Empty<Empresa>());
    public List<string> Resultados { get; } = [];

    public CargarModel(AppDbContext db, ImportadorXml importador, CargadorDalriren cargador,
        IAvisoPendientes? avisoPendientes = null, TimeProvider? reloj = null)
    {
        // La carga no necesita los pendientes.
        _avisoPendientes = avisoPendientes;
        _db = db;
        _importador = importador;
        _cargador = cargador;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>
    /// Built on first use and then reused, so ExigirAsync and CargarEmpresasAsync in the same
    /// request share one instance for the current user.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    [BindProperty]
    public int EmpresaId { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        // When the user has no predetermined company, EmpresaId stays 0, and a POST is rejected
        // until one is chosen.
        var dedicada = await new ServicioEmpresaPredeterminada(_db).ObtenerAsync(UsuarioActual.Id(User), ct);
        EmpresaId = dedicada?.Id ?? 0;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // Every return of Page() must reload Empresas first, or the redisplayed form shows an
        // empty select. That is why the load runs here and again after the access check.
        if (EmpresaId <= 0)
        {
            await CargarEmpresasAsync(ct);
            ModelState.AddModelError(nameof(EmpresaId), "Elige una empresa.");
            return Page();
        }

        // El destino de la importación lo elige el cliente en el formulario. Sin esta
        // comprobación, el POST escribiría los CFDI en cualquier empresa del catálogo,
        // vista o no — el mismo hueco que el IDOR que ya blindamos en lectura.
        await Acceso.ExigirAsync(EmpresaId, ct);
        await CargarEmpresasAsync(ct);

        if (Archivos.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Selecciona al menos un archivo.");
            return Page();
        }

        // AsNoTracking: este EmpresaId sale de un <select> del cliente, que se lo puede
        // modificar. Si la empresa ya está en el change tracker, AplicarAsync marcaría la
        // entidad como modificada y SaveChanges escribiría de vuelta.
        var seleccionada = await _db.Empresas.AsNoTracking().FirstAsync(e => e.Id == EmpresaId, ct);

        // One applier serves every Metadata piece in the batch.
        var aplicador = new AplicadorMetadataCancelaciones(_db, _reloj);

        // Empresas con XML registrados en este lote.
        var importadas = new List<int>();

        // `hayNomina` marca si en este lote entró algún comprobante de nómina.
        var hayNomina = false;

        // Lo que puede haber resuelto el Metadata del lote.
        var fuentesMetadata = FuentePendientes.Ninguna;

        // El Metadata puede venir antes o después de los XML. Se aplica al final del lote,
        // cuando todos los comprobantes ya están en el historial y hay dónde reflejarlo.
        var metadatas = new List<ArchivoCarga>();

        // En memoria, no en disco.
        foreach (var archivo in Archivos)
        {
            // The whole file is held in memory. The stream is disposed after each file, but the
            // byte array passed to Separar is a separate copy.
            using var memoria = new MemoryStream();
            await archivo.CopyToAsync(memoria, ct);

            // Se parte antes de aceptar: un lote con el XML y su zip de Metadata adentro
            // llega aquí como un solo archivo.
            foreach (var pieza in ClasificadorCarga.Separar(archivo.FileName, memoria.ToArray()))
            {
                switch (pieza.Tipo)
                {
                    case TipoArchivoCarga.Cfdi:
                        var tipo = await ImportarXmlAsync(pieza, ct);
                        if (tipo is not null)
                        {
                            // Every entry is the same EmpresaId, once per imported XML.
                            // AvisarAnticipos removes the repeats.
                            importadas.Add(EmpresaId);
                            // Type "N" marks a payroll voucher. One is enough to also re-evaluate
                            // payroll pending items.
                            if (tipo == "N") hayNomina = true;
                        }
                        break;

                    case TipoArchivoCarga.Metadata:
                        metadatas.Add(pieza);
                        break;

                    case TipoArchivoCarga.Omitido:
                        Resultados.Add($"{pieza.Nombre}: omitido — {pieza.Motivo}.");
                        break;

                    // Any other piece type is reported as skipped instead of failing the batch.
                    default:
                        Resultados.Add($"{pieza.Nombre}: omitido — no es un XML ni una Metadata del SAT.");
                        break;
                }
            }
        }

        foreach (var pieza in metadatas)
        {
            var lectura = LectorPaqueteMetadata.Leer(ClasificadorCarga.Texto(pieza.Contenido));

            // The `with` copy keeps what the applier counted and adds the rows the reader could
            // not parse, so the summary text reports both.
            var resumen = (await aplicador.AplicarAsync(seleccionada, lectura.Registros, OrigenMetadata.ArchivoManual, ct))
                with { FilasInvalidas = lectura.FilasOmitidas };

            Resultados.Add(resumen.Texto(pieza.Nombre));
            // Flags are OR-ed across all Metadata files, so re-evaluation runs once with the
            // union, not once per file.
            fuentesMetadata |= AplicadorMetadataCancelaciones.FuentesAReevaluar(resumen);
        }

        // Antes de los pendientes: así al pintar la página los anticipos ya van
        // aparejados con su factura.
        AvisarAnticipos(_avisoPendientes, importadas, hayNomina);

        // Lo que movió el Metadata se re-evalúa para la empresa del lote. Sin módulo de
        // pendientes, el aviso es no-op.
        if (fuentesMetadata != FuentePendientes.Ninguna)
            _avisoPendientes?.Reevaluar(new[] { EmpresaId }, fuentesMetadata);

        // The page is always returned, even if some files failed. Each file's outcome is in
        // Resultados.
        return Page();
    }

    /// <summary>
    /// Registra un XML. Devuelve su tipo de comprobante, o null si no entró al
    /// historial. Cargarlo al ADD es aparte: el comprobante se conserva aunque el
    /// ADD lo rechace.
    /// </summary>
    private async Task<string?> ImportarXmlAsync(ArchivoCarga pieza, CancellationToken ct)
    {
        // EmpresaId has already passed ExigirAsync. This is the only target company for the XML.
        var resultado = await _importador.ImportarAsync(EmpresaId, pieza.Nombre, pieza.Contenido, ct);

        if (!resultado.Importado)
        {
            Resultados.Add($"{pieza.Nombre}: omitido — {resultado.Motivo}");
            return null;
        }

        // Como ImportarAsync terminó bien, el CFDI está en base seguro
        var cfdi = await _db.Cfdis.FirstAsync(c => c.EmpresaId == EmpresaId && c.Uuid == resultado.Uuid, ct);

        var soloHistorial =  await _db.Empresas.AsNoTracking().AnyAsync(e => e.Id == EmpresaId && e.GuidEmpresaDalriren == "", ct);

        // Empresa sin ADD: solo se guarda en el historial.
        if (soloHistorial)
        {
            Resultados.Add($"{pieza.Nombre}: guardado. Esta empresa no usa el ADD.");
            return cfdi.TipoComprobante;
        }

        // A failed load does not undo the import. The voucher stays in the history and its type is
        // still returned.
        var cargado = await _cargador.CargarAsync(cfdi.Id, ct);

        Resultados.Add(cargado
            ? $"{pieza.Nombre}: cargado al ADD ({resultado.Uuid})"
            : $"{pieza.Nombre}: registrado, pero no se pudo cargar al ADD — {cfdi.UltimoError}");

        return cfdi.TipoComprobante;
    }

    /// <summary>
    /// Re-evalúa los pendientes fiscales de todas las empresas con altas en el lote;
    /// si el lote trajo nómina, también los de nómina.
    /// </summary>
    public static void AvisarAnticipos(IAvisoPendientes? aviso, IEnumerable<int> empresasImportadas, bool hayNomina = false)
    {
        // Distinct sends one re-evaluation per company. With no imports there is no call at all.
        // Anticipos and Validaciones are always included, and Nomina only when hayNomina is
        // true.
        var empresas = empresasImportadas.Distinct().ToArray();
        if (empresas.Length > 0)
            aviso?.Reevaluar(empresas, FuentePendientes.Anticipos | FuentePendientes.Validaciones
                | (hayNomina ? FuentePendientes.Nomina : FuentePendientes.Ninguna));
    }

    private async Task CargarEmpresasAsync(CancellationToken ct)
    {
        var empresas = await Acceso.EmpresasVisiblesAsync(ct);

        // Sorted by RFC. The option value is the company Id, which comes back as EmpresaId on
        // POST.
        Empresas = new SelectList(empresas.OrderBy(e => e.Rfc).ToList(), nameof(Empresa.Id), nameof(Empresa.Rfc));
    }
}
