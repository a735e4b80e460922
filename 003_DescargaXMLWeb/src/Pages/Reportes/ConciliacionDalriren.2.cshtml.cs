using System.Security.Claims;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// "Conciliación con el ADD": agrupa las incidencias del
/// <see cref="ReporteConciliacionDalrirenService"/> por empresa y permite reducir el ámbito.
/// </summary>
/// <remarks>
/// "Conciliación" es el término del operador para lo que las etiquetas internas siguen
/// llamando "incidencias del ADD"; se muestra con la etiqueta de negocio, no con el nombre
/// técnico. La página ya viene con un filtro por omisión encima del que aplique el usuario:
/// sin él, abrirla presenta el reporte en lugar de una lista vacía que parece rota.
///
/// Hereda de <see cref="ReporteDalrirenPaginaBase"/> el mismo sobre de sesión que
/// Ejecuciones: listado, exportación, envío por correo y la lectura de las preferencias en
/// vigor, que ahora depende del usuario.
/// </remarks>
public class ConciliacionDalrirenModel : ReporteDalrirenPaginaBase
{
    /// <summary>Cuenta titular de las preferencias que gobiernan esta página. Lee los
    /// días y los destinatarios, que esta página sí utiliza.</summary>
    private string _usuarioOrigenPreferencias = "";

    /// <summary>
    /// Tarjetas de conciliación, ya entregadas por el corte que las genera a partir de
    /// <see cref="Filas"/>. No se vuelven a contar aquí.
    /// </summary>
    public IReadOnlyList<ReporteTarjetaConciliacion> Tarjetas { get; private set; } = [];

    public ConciliacionDalrirenModel(IReporteConciliacionDalrirenService reporte,
                                 IPreferenciasReporteConciliacionService preferencias,
                                 IEnviadorCorreoReportes enviadorCorreo)
        : base(reporte, preferencias, enviadorCorreo)
    {
    }

    public override async Task OnGetAsync()
    {
        // Con la página abierta por primera vez conviene presentar algo, no la vista
        // vacía heredada del corte diario. Sólo si se llega aquí sin llevar una carga
        // recién hecha: cuando sí la hay, el filtro por omisión cubriría el resultado que
        // esa carga acaba de producir.
        //
        // Sólo el primer filtro lleva valor por omisión. El otro empieza vacío: fijarle
        // también un valor lo dejaría activo aunque el usuario no lo haya tocado, y en una
        // página abierta por primera vez con carga encima ("cargar → explorar") elegirlos
        // enlazados además impediría escoger motivos de más de un documento.
        if (CargarPagina() && FiltrosVacios())
        {
            // Clearing the company makes the default view span every company, with only the motive
            // filter preset.
            FiltrosUso.Empresa = null;
            FiltrosUso.MotivoTexto = ConciliacionDalriren.Activas;
        }
    }

    /// <summary>
    /// Resuelve las preferencias de este usuario. Opera sobre la cuenta, que es la huella
    /// del sobre de sesión.
    /// </summary>
    protected override PreferenciasReporteConciliacion ResolverPreferencias(ClaimsPrincipal usuario)
    {
        var usuarioId = usuario.Identity?.Name ?? "";
        // Kept so that OnPostGuardarAsync saves under the same account the preferences were
        // resolved from.
        _usuarioOrigenPreferencias = usuarioId;
        return Preferencias.Resolver(usuarioId);
    }

    protected override ReporteConciliacionDalriren ConstruirReporte(bool conSorpresas)
    {
        var r = Reporte.Construir(FiltrosUso.ADialogo(), conSorpresas);
        // La presentación se construye antes de asignar Filas y se escribe sobre la
        // copia local: este enlace recibe ya la vista, con la huella corta de cada UUID.
        Filas = VistaTablas.ConciliacionDalriren(r.Items, Uuids);
        // The cards come ready from the report and are not recounted from Filas.
        Tarjetas = r.Tarjetas;
        return r;
    }

    /// <summary>
    /// Devuelve la conciliación ya presentada para el paginador. La construcción
    /// ocurre al pedir el listado: <c>ConstruirReporte</c> deja la forma aplanada en
    /// <see cref="Filas"/> y las tarjetas por empresa que el corte calcula en
    /// <see cref="Tarjetas"/>.
    /// </summary>
    protected override LimitadorResultados.Resultado<ConciliacionPorEmpresa> ResultadoListado(bool conSorpresas)
    {
        // This repeats ConstruirReporte instead of calling it, so both must keep setting Filas and
        // Tarjetas from the same report.
        var r = Reporte.Construir(FiltrosUso.ADialogo(), conSorpresas);
        var filas = VistaTablas.ConciliacionDalriren(r.Items, Uuids);
        Filas = filas;
        Tarjetas = r.Tarjetas;
        // TotalAntesTopar and Limite come straight from the report, so the paginator can tell when
        // the listing was capped.
        return new LimitadorResultados.Resultado<ConciliacionPorEmpresa>
        {
            Items = filas,
            TotalAntesTopar = r.TotalAntesTopar,
            Limite = r.Limite,
        };
    }

    protected override List<FiltroAplicado> FiltrosEnUso()
    {
        var a = new List<FiltroAplicado>();
        void Agregar(string etiqueta, string? valor)
        {
            // Blank or whitespace-only values add no entry, so unset filters never appear as empty
            // labels.
            if (!string.IsNullOrWhiteSpace(valor))
                a.Add(new() { Etiqueta = etiqueta, Valor = valor! });
        }

        void AgregarMotivos()
        {
            var etiquetas = FiltrosComunes.EtiquetasMotivos(FiltrosUso.MotivosAplicados,
                                                            ConciliacionDalriren.EtiquetasPorCodigo,
                                                            ConciliacionDalriren.EtiquetaDesconocido);
            // A null result means no motive labels to show, and then no "Motivos" entry is added.
            if (etiquetas is not null)
                a.Add(new FiltroAplicado { Etiqueta = "Motivos", Valor = string.Join(", ", etiquetas) });
        }

        // Se escribe a mano, como en Ejecuciones, y no llamando a FiltrosComunes.Agregar:
        // los días y su unidad forman una única etiqueta y no un par enlazado.
        void AgregarDias()
        {
            // Without a resolvable window, no days label is shown at all.
            if (FiltrosDias.Resolver(FiltrosUso.VentanaDias, FiltrosUso.UnidadVentanaDias) is not { } d)
                return;
            FiltrosDias.EtiquetaYDias(d, out var etiqueta, out var valor);
            a.Add(new() { Etiqueta = etiqueta, Valor = valor });
        }

        // While the company filter is linked, the UUID is left out of the applied-filter list.
        // Otherwise it is listed after the key. Both branches must keep the same order for the
        // remaining labels.
        if (FiltrosComunes.EstaEnlazado(FiltrosUso.Empresa))
        {
            Agregar("Empresa", FiltrosUso.Empresa);
            Agregar("Llave", FiltrosUso.Llave);
            AgregarMotivos();
            AgregarDias();
            return a;
        }
        Agregar("Empresa", FiltrosUso.Empresa);
        Agregar("Llave", FiltrosUso.Llave);
        Agregar("UUID", FiltrosUso.Uuid);
        AgregarMotivos();
        AgregarDias();
        return a;
    }

    protected override void AplicarFiltrosPersistidos(PreferenciasReporteConciliacion prefs)
    {
        var filtros = prefs.Filtros;
        if (filtros is null) return;

        // The UUID is restored as stored, with empty standing in for absent. The other text
        // filters go through Solo instead.
        FiltrosUso.Uuid = filtros.Uuid ?? "";
        FiltrosUso.Empresa = FiltrosPersistidos.Solo(filtros.Empresa);
        FiltrosUso.Llave = FiltrosPersistidos.Solo(filtros.Llave);
        FiltrosUso.MotivoTexto = FiltrosPersistidos.Solo(filtros.MotivoTexto);
        // Limit, window and unit fall back to the page defaults through Mezclar, so a partial
        // saved record still yields a complete filter.
        FiltrosUso.Limite = FiltrosPersistidos.Mezclar(filtros.Limite, FiltrosDefault.Limite);
        FiltrosUso.VentanaDias = FiltrosPersistidos.Mezclar(filtros.VentanaDias, FiltrosDefault.VentanaDias);
        FiltrosUso.UnidadVentanaDias = FiltrosPersistidos.Mezclar(filtros.UnidadVentanaDias, FiltrosDefault.UnidadVentanaDias);
    }

    public override Task<IActionResult> OnPostGuardarAsync()
    {
        // Sólo los campos que esta página alimenta, por los setters con validación; el
        // resto de las preferencias queda intacto.
        Preferencias.Guardar(_usuarioOrigenPreferencias, opciones =>
        {
            FiltrosPersistidos.Escribir(opciones.Filtros!, FiltrosUso);
        });

        Mostrar("Preferencias guardadas.");
        return Siguiente();
    }

    public override FileResult Pdf()
    {
        // The column order must match the cells built per row below. Keep it identical to the
        // Excel export.
        string[] cols = ["Empresa", "% cargado", "Cargados", "Pendientes", "Con error", "Corte"];
        List<string[]> filas = [.. Filas.Select(c => new[]
        {
            c.EmpresaRfc, c.PorcentajeCargado.ToString(), c.Cargados.ToString(),
            c.Pendientes.ToString(), c.ConError.ToString(), c.FechaCorte.ToString("yyyy-MM-dd"),
        })];
        // Landscape letter paper leaves room for the six columns.
        return ArchivoReporte.Pdf(Resumen("Reporte de Conciliación con el ADD"),
                                   "conciliacion_dalriren-" + Fecha() + ".pdf",
                                   [.. cols], filas, PapelPdf.CartaHorizontal);
    }

    public override FileResult Excel()
    {
        // The six widths line up with the six columns, and the company column is the wide one.
        string[] cols = ["Empresa", "% cargado", "Cargados", "Pendientes", "Con error", "Corte"];
        List<string[]> filas = [.. Filas.Select(c => new[]
        {
            c.EmpresaRfc, c.PorcentajeCargado.ToString(), c.Cargados.ToString(),
            c.Pendientes.ToString(), c.ConError.ToString(), c.FechaCorte.ToString("yyyy-MM-dd"),
        })];
        return ArchivoReporte.Excel("conciliacion_dalriren-" + Fecha() + ".xlsx", "Conciliacion",
                                     [.. cols], filas, widths: [42, 14, 14, 14, 14, 14]);
    }
}
