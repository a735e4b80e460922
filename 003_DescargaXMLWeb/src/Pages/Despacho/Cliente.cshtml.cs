using System.Collections.Immutable;
using DescargaXML.Core.Pendientes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Despacho;

[Authorize(Policy = Politicas.RevisionarPendiente)]
public partial class ClienteModel : PageModel
{
    /// <summary>
    /// Runtime and Operario are optional and may stay null, so code using these properties must
    /// handle their absence.
    /// </summary>
    public ClienteModel(Pendientes.PendientesQuery consulta, Pendientes.PendientesServicio servicio,
        Pendientes.ExportadorPendientes exportador, CfdiQuery cfdi, DespachoFiltrosEmpresa filtrosEmpresa,
        RuntimeInfo? runtime = null, OperarioContexto? operario = null)
    {
        Consulta = consulta;
        Servicio = servicio;
        Exportador = exportador;
        Cfdi = cfdi;
        Filtros = filtrosEmpresa;
        Runtime = runtime;
        Operario = operario;
    }

    public Pendientes.PendientesQuery Consulta { get; }
    public Pendientes.PendientesServicio Servicio { get; }
    public Pendientes.ExportadorPendientes Exportador { get; }
    public CfdiQuery Cfdi { get; }
    public DespachoFiltrosEmpresa Filtros { get; }
    public RuntimeInfo? Runtime { get; }
    public OperarioContexto? Operario { get; }

    /// <summary>
    /// Encabezado, VistaActual and FiltrosResumen start null; a handler must set them before
    /// rendering, because the view reads them directly.
    /// </summary>
    public EncabezadoCliente Encabezado { get; private set; } = null!;
    public string VistaActual { get; private set; } = null!;
    public string AlcanceActual { get; private set; } = "todos";
    /// <summary>
    /// A default ImmutableArray throws when enumerated, so each array the view walks must be
    /// assigned first.
    /// </summary>
    public ImmutableArray<TablaPendienteVista> Tablero { get; private set; }
    public ImmutableArray<TablaPendienteVista> Pospuestos { get; private set; }
    public ImmutableArray<TablaPendienteVista> Resueltos { get; private set; }
    public ImmutableArray<TablaPendienteVista> ListaVista { get; private set; }
    public PendienteVista? Atender { get; private set; }
    public bool VerPospuestos { get; private set; }
    public bool VerResueltos { get; private set; }
    public FiltrosResumenVista FiltrosResumen { get; private set; } = null!;
    /// <summary>
    /// When null, the page shows a fixed "none marked this year" text.
    /// </summary>
    public string? ResumenObligaciones { get; private set; }
    public int Total { get; private set; }
    public bool ListaVacia { get; private set; }
    public ImmutableArray<CandidatoResponsable> Candidatos { get; private set; }
    public string? Aviso { get; private set; }
    public ImmutableArray<TarjetaVista> Tarjetas { get; private set; }

    /// <summary>Alcance explícito de la URL (Mis pendientes | Todos los visibles). Ausente = "sin preferencia".</summary>
    public bool AlcanceExplicito { get; private set; }

    /// <summary>Lista plana para la tabla de "Todos". Cuando el filtro de responsable no
    /// es "Todos", la lista se filtra por el usuario concreto en vez de por la union de visibilidad.</summary>
    public ImmutableArray<TablaPendienteVista> TodosVista { get;
        private set; }
    /// <summary>Periodo de la tab Calendario, fuera del filtro de periodo de la tabla.</summary>
    public DateOnly MesVisible { get;
        // Posted back as "yyyy-MM" only in the calendar view.
        private set; }
    /// <summary>Una ventana de detalle de comprobante por cada comprobante de la pantalla.</summary>
    public ImmutableArray<DetalleCfdiVista> Detalles { get;
        private set; }
}
