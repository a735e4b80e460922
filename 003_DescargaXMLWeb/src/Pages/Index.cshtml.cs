using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// The pending-tasks and master-key services are optional; when they are null the page skips the
/// pending summary and the key warning.
/// </summary>
public class IndexModel(AppDbContext db, ServicioEmpresaPredeterminada predeterminada, TableroEmpresa tablero, ConsultaPendientes? pendientes = null, VerificacionLlaveMaestra? llaveMaestra = null) : PageModel
{
    /// <summary>
    /// Defaults to true; a request without the key keeps that value, so turning it off needs an
    /// explicit nomina=false.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "nomina")]
    public bool Nomina { get; set; } = true;

    [BindProperty(SupportsGet = true, Name = "impuestos")]
    public bool Impuestos { get; set; } = true;

    [BindProperty(SupportsGet = true, Name = "importacion")]
    public bool Importacion { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public List<string> UsosCfdi { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosCfdiExcluidos { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidas { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidasExcluidos { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidas { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidasExcluidos { get; set; } = [];

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];

    public string DatosJson { get; private set; } = "{}";

    /// <summary>
    /// Empresas cuyos datos no abre la llave maestra; se avisa al
    /// administrador.
    /// </summary>
    public int EmpresasLlaveNoAbren { get; private set; }

    /// <summary>
    /// Carga el contador para el aviso de la llave; sólo para administradores.
    /// </summary>
    public async Task CargarAvisoLlaveAsync(CancellationToken ct)
    {
        // The count is reset first, so non-administrators and a missing service always leave it at
        // zero.
        EmpresasLlaveNoAbren = 0;
        if (llaveMaestra is null || !RolActual.EsAdministrador(HttpContext))
            return;

        EmpresasLlaveNoAbren = await llaveMaestra.EmpresasQueNoAbrenAsync(ct);
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // The warning loads before the company branch, so administrators see it on the picker
        // screens too, not only on the dashboard.
        await CargarAvisoLlaveAsync(ct);
        Empresa = await predeterminada.ObtenerAsync(UsuarioActual.Id(User), ct);
        if (Empresa is null)
        {
            // Sin empresa predeterminada: se listan las visibles para elegir.
            var acceso = new AccesoEmpresas(db, UsuarioActual.Id(User));
            Empresas = (await acceso.EmpresasVisiblesAsync(ct))
                .OrderBy(e => e.RazonSocial)
                .ThenBy(e => e.Rfc)
                .ToList();
            // Un usuario sin empresas asignadas recibe su propio aviso; el
            // administrador sin empresas pasa a capturar un RFC.
            if (Empresas.Count == 0 && !await acceso.EsAdministradorAsync(ct))
                Estado = EstadoInicio.SinAsignar;
            else
                Estado = Empresas.Count == 0 ? EstadoInicio.PreguntarRfc : EstadoInicio.Elegir;
            // Returning here leaves Datos null; the Datos! members below may only be used when
            // Estado is Tablero.
            return;
        }

        Estado = EstadoInicio.Tablero;
        // Any value other than "recibidos" in any letter case becomes "emitidos", including null,
        // so later code compares with ==.
        Vista = string.Equals(Vista, "recibidos", StringComparison.OrdinalIgnoreCase)
            ? "recibidos" : "emitidos";
        Datos = await tablero.GenerarAsync(Empresa.Id, Anio, Mes, DateTime.Today, ct, SelUsos, Impuestos, Importacion);
        // El JSON de Gráficos se arma sobre el mismo tablero ya filtrado
        DatosJson = VistaTablero.Serializar(
            VistaTablero.Crear(Datos, Empresa.Id, SelUsos, Importacion));

        // Resumen de pendientes sólo si el módulo está registrado; el
        // pasante ve sólo los suyos
        if (pendientes is not null)
        {
            var id = UsuarioActual.Id(User);
            var rol = await new AccesoEmpresas(db, id).RolAsync(ct);
            // A Pasante's own id restricts the summary to their own tasks; null requests every
            // user's.
            PendientesSoloMios = rol is RolUsuario.Pasante;
            Pendientes = await pendientes.ResumenAsync(
                Empresa.Id, VentanaPendientes.HoyMexico(TimeProvider.System), PendientesSoloMios ? id : null, ct);
        }
    }

    /// <summary>Norma la pestaña: recibidos sólo si es exactamente así.</summary>
    public bool VistaRecibidos => Vista == "recibidos";

    public ResumenPendientes? Pendientes { get; private set; }

    /// <summary>El pasante sólo ve sus propios pendientes.</summary>
    public bool PendientesSoloMios { get; private set; }

    [BindProperty(SupportsGet = true, Name = "anio")]
    public int? Anio { get; set; }

    [BindProperty(SupportsGet = true, Name = "mes")]
    public int? Mes { get; set; }

    [BindProperty(SupportsGet = true, Name = "vista")]
    public string? Vista { get; set; }

    public UsosPorSentido SelUsos =>
        SeleccionListaWeb.UsosPorLado(UsosEmitidas, UsosEmitidasExcluidos,
            UsosRecibidas, UsosRecibidasExcluidos, UsosCfdi, UsosCfdiExcluidos);

    public EstadoInicio Estado { get; private set; }
    public Empresa? Empresa { get; private set; }
    public DatosTablero? Datos { get; private set; }

    private static readonly string[] Meses =
        ["Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
         "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"];

    /// <summary>
    /// mes must be between 1 and 12, for example NombreMes(1) is "Enero"; any other value throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string NombreMes(int mes) => Meses[mes - 1];

    public decimal NetoEmitidos =>
        Datos!.Netos.Sum(n => n.NetoEmitidos);

    public decimal NetoRecibidos(bool conNomina) =>
        Datos!.Netos.Sum(n => n.NetoRecibidos(conNomina));

    public decimal DiferenciaIva => Datos!.Iva.Sum(i => i.Diferencia);

    /// <summary>
    /// All returns true on an empty list, so a dashboard with no monthly rows counts as having no
    /// totals.
    /// </summary>
    public bool SinNetos => Datos!.Netos.All(n =>
        n.FacturasEmitidas == 0 && n.NotasEmitidas == 0 && n.NominaEmitida == 0 &&
        n.FacturasRecibidas == 0 && n.NotasRecibidas == 0);

    /// <summary>
    /// As with SinNetos, an empty list counts as having no VAT.
    /// </summary>
    public bool SinIva => Datos!.Iva.All(i => i.Trasladado == 0 && i.Acreditable == 0);

    // Ligas al detalle de cada cifra del tablero, con la empresa, el año
    // y los usos seleccionados.
    public string LigaNetos(int mes, bool emitidos) =>
        LigasTablero.Netos(Empresa!.Id, Datos!.Anio, mes, emitidos, SelUsos);
    public string LigaNominaMes(int mes) =>
        LigasTablero.NominaMes(Empresa!.Id, Datos!.Anio, mes, SelUsos);
    public string LigaIva(int mes) =>
        LigasTablero.IvaMes(Empresa!.Id, Datos!.Anio, mes, SelUsos, Importacion);
    public string LigaCaja(bool emitidos, string tipo) =>
        LigasTablero.Caja(Empresa!.Id, Datos!, emitidos, tipo, SelUsos);
    public string LigaTop(bool clientes, string rfc) =>
        LigasTablero.Top(Empresa!.Id, Datos!, clientes, rfc, SelUsos);

    /// <summary>
    /// Último mes visible: el mes en curso si el tablero es del año actual;
    /// si no, diciembre.
    /// </summary>
    public int UltimoMesVisible =>
        Datos!.Anio == DateTime.Today.Year ? DateTime.Today.Month : 12;
}

/// <summary>
/// PreguntarRfc is the zero value, so Estado reads PreguntarRfc until OnGetAsync sets it.
/// </summary>
public enum EstadoInicio { PreguntarRfc, Tablero, Elegir, SinAsignar }
