using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

// Pendientes de contabilización de una empresa:
//
// 1. BASES CONTABLES. Cada base de la empresa que no está vigente genera un pendiente
//    con la causa y el modo de corregirla.
//
// 2. CFDI sin contabilizar. Se agrupan por mes de su fecha de flujo; cada mes con CFDI
//    no contabilizados es un pendiente. Mientras alguna base no se pueda leer se
//    conservan los que ya estaban registrados.
public sealed class FuenteContabilizacion : IFuentePendientes
{
    private readonly AppDbContext _db;
    private readonly ReporteContabilizacion _reporte;
    private readonly IBasesContablesEmpresa _bases;

    public FuenteContabilizacion(AppDbContext db, ReporteContabilizacion reporte, IBasesContablesEmpresa bases)
    {
        _db = db;
        _reporte = reporte;
        _bases = bases;
    }

    public FuentePendientes Fuente => FuentePendientes.Contabilizacion;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var pendientes = new List<PendienteDetectado>();

        // Bases contables con problema: sin la contabilidad leída no se sabe qué está
        // contabilizado.
        var revision = await _bases.ObtenerAsync(empresa, ct);
        // Any accounting database that is not Vigente becomes its own item, keyed by its alias;
        // these items are what make the CFDI step below be skipped.
        pendientes.AddRange(revision.Bases
            .Where(b => b.Estado != EstadoBaseContable.Vigente)
            .Select(b => PendienteBaseConProblema(empresa, b)));

        // Congelados: con una base sin leer se publican tal cual los que ya había.
        if (pendientes.Count > 0)
        {
            // With a database unread, "not booked" cannot be computed, so the open
            // CfdiSinContabilizar rows already stored are carried unchanged instead of being
            // dropped or recounted.
            pendientes.AddRange(await CongeladosAsync(empresa, hoyMexico, ct));
            return pendientes;
        }

        // CFDI sin contabilizar, por el mes de su fecha de flujo.
        var cfdis = await _reporte.CfdisAsync(empresa, ct);
        var polizas = await _reporte.PolizasAsync(empresa, ct);
        // One item per year and month of the flow date; the tuple key sorts by year, then month.
        // The clave looks like "2024-03", and the due date is day 17 of the next month.
        pendientes.AddRange(cfdis
            .Where(c => polizas.Estado(c) == "No contabilizado")
            .GroupBy(c =>
            {
                var fecha = c.FechaFlujo();
                return (Ejercicio: fecha.Year, Periodo: fecha.Month);
            })
            .OrderBy(g => g.Key)
            .Select(g => new PendienteDetectado(
                TipoPendiente.CfdiSinContabilizar,
                $"{g.Key.Ejercicio:D4}-{g.Key.Periodo:D2}",
                g.Key.Ejercicio,
                g.Key.Periodo,
                SeveridadPendiente.Media,
                MotivoSinContabilizar(g.ToList()),
                Enlace(empresa.Id, g.Key.Ejercicio, g.Key.Periodo),
                VentanaPendientes.Dia17DelMesSiguiente(new DateOnly(g.Key.Ejercicio, g.Key.Periodo, 1)))));

        return pendientes;
    }

    private async Task<List<PendienteDetectado>> CongeladosAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var primerEjercicio = VentanaPendientes.PrimerEjercicio(hoyMexico);   // misma ventana que el detector en vivo
        return (await _db.Pendientes
            .AsNoTracking()
            .Where(p => p.EmpresaId == empresa.Id
                       && p.Tipo == TipoPendiente.CfdiSinContabilizar
                       && p.Estado != EstadoPendiente.Cerrado
                       && (p.Ejercicio == null || p.Ejercicio >= primerEjercicio))
            .ToListAsync(ct))
            .Select(p => new PendienteDetectado(
                p.Tipo, p.Clave, p.Ejercicio, p.Periodo, p.Severidad, p.Motivo, p.Enlace, p.Vencimiento))
            .ToList();
    }

    /// <summary>Mensaje de un mes sin contabilizar, con sus CFDI y el importe total.
    /// El importe se suma en pesos: cada CFDI lleva su Total en su propia moneda.</summary>
    public static string MotivoSinContabilizar(IReadOnlyList<CfdiDescargado> cfdis)
    {
        var motivo = $"{cfdis.Count} CFDI sin contabilizar";
        // A CFDI whose peso amount comes back null adds zero; the amount is left out of the
        // message when the sum is not above zero.
        var pesos = cfdis.Sum(c => DetallePendientesLista.ImporteMxn(c.Total, c.Moneda, c.TipoCambio).GetValueOrDefault());
        return pesos > 0 ? motivo + " · " + DetallePendientesLista.FormatoMonto(pesos) : motivo;
    }

    /// <summary>Pendiente de una base contable que no está vigente. Un identificador cambiado o un RFC
    /// distinto es de severidad alta; el resto, media.</summary>
    public static PendienteDetectado PendienteBaseConProblema(Empresa empresa, BaseContableRevisada b)
    {
        // A changed identifier or another RFC means the database may hold a different company's
        // books, hence Alta.
        var severidad = b.Estado is EstadoBaseContable.IdentificadorCambiado or EstadoBaseContable.RfcDistinto
            ? SeveridadPendiente.Alta : SeveridadPendiente.Media;
        return new PendienteDetectado(
            TipoPendiente.BaseContableConProblema, b.Alias, null, null, severidad, MotivoBase(empresa, b), EnlaceContabilidad(empresa.Id), null);
    }

    public static string EnlaceContabilidad(int empresaId) => $"/Empresas/Editar?id={empresaId}#contabilidad";

    public static string MotivoBase(Empresa empresa, BaseContableRevisada b)
    {
        var nombre = b.Alias;
        // Each message states the cause and how to correct it; any state not listed, including
        // read failures, falls to the generic connection message.
        return b.Estado switch
        {
            EstadoBaseContable.IdentificadorCambiado =>
                $"{nombre}: GuidDSL cambió (antes {b.GuidDslRegistrado ?? "(sin registrar)"}, ahora {b.GuidDslVisto ?? "(sin leer)"}). " +
                $"(a) Restauración: CONTPAQi cerrado, SQL: USE [{nombre}]; SELECT GuidDSL FROM dbo.Parametros; " +
                $"UPDATE dbo.Parametros SET GuidDSL = '{b.GuidDslRegistrado ?? "(sin registrar)"}'; " +
                "(b) Cambio correcto: Aceptar identificador nuevo en Contabilidad. Si no eres administrador, avisa a uno.",
            EstadoBaseContable.RfcDistinto =>
                $"La contabilidad {nombre} es de otro RFC: la base tiene {b.RfcVisto ?? "(sin RFC)"} y la empresa {empresa.Rfc}. " +
                "No se lee. Se corrige quitando esa base de la empresa o restaurando la correcta; no se puede aceptar desde Control Agent.",
            EstadoBaseContable.NoExiste =>
                $"La contabilidad {nombre} ya no existe en el servidor. Revisa si se borró o quita esa base de la empresa en la sección Contabilidad.",
             EstadoBaseContable.SinPermiso =>
                $"La app no tiene permiso para leer la contabilidad {nombre}. Revisa el permiso de lectura de esa base para la app.",
            _ => $"No se pudo leer la contabilidad {nombre}. Revisa el servidor de CONTPAQi y la conexión."
        };
    }

    // Abre la lista de CFDI del mes con los cuatro tipos de comprobante, vigentes y sin
    // contabilizar: la misma selección que cuenta el pendiente.
    public static string Enlace(int empresaId, int anio, int mes)
    {
        // Invariant culture keeps the query-string dates as yyyy-MM-dd whatever the server
        // culture.
        static string F(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var desde = new DateTime(anio, mes, 1);
        // Last calendar day of the month, e.g. 2024-02 gives Hasta=2024-02-29.
        var hasta = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));
        return $"/Cfdis?Filtrado=true&EmpresaIds={empresaId}&Desde={F(desde)}&Hasta={F(hasta)}"
             + string.Concat(Tipos.Select(t => "&TiposComprobante=" + t))
             + $"&Estatus={EstatusCfdiFiltro.Vigentes}&Contabilizado={ContabilizadoFiltro.No}";
    }

    /// <summary>
    /// Types I, E, P and N are each sent as a repeated TiposComprobante parameter.
    /// </summary>
    private static readonly string[] Tipos = ["I", "E", "P", "N"];
}
