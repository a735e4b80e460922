using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Paso de encadenamiento Metadata -> consulta por folio o por paquete. Tras una descarga de
/// Metadata lee los CFDI conocidos de la ventana del lote (limitada por Fecha, EmpresaId y el RFC
/// de la empresa en el lado correspondiente segun el tipo de lote) y, segun cuantos quedan
/// pendientes, solicita la consulta por folio (a lo mas <see cref="MaxFolioPorCorrida"/>) o la
/// descarga por paquete de la ventana mediante <see cref="SolicitanteDescarga"/>.
/// </summary>
public sealed class EncadenadorMetadata
{
    private readonly AppDbContext _db;
    private readonly SolicitanteDescarga _solicitante;

    /// <summary>Limite de UUIDs conocidos que se consultan por folio en una misma corrida.</summary>
    public const int MaxFolioPorCorrida = 40;

    public EncadenadorMetadata(AppDbContext db, SolicitanteDescarga solicitante)
    {
        _db = db;
        _solicitante = solicitante;
    }

    /// <summary>Sobrecarga por id del lote; no hace nada si el lote no existe.</summary>
    public async Task EncadenarAsync(int loteId, CancellationToken ct)
    {
        LoteDescarga? lote = await _db.Lotes.FirstOrDefaultAsync(l => l.Id == loteId, ct);
        if (lote is not null)
            await EncadenarAsync(lote, ct);
    }

    /// <summary>
    /// Encadenamiento automatico: lee los CFDI conocidos de la ventana del lote, decide la
    /// estrategia (<see cref="ProcesadorMetadata.Clasificar"/>) y, segun corresponda, solicita
    /// el paso por folio o el paso por paquete.
    /// </summary>
    public async Task EncadenarAsync(LoteDescarga loteMetadata, CancellationToken ct)
    {
        ConocidosDeVentana conocidos = await ConsultarConocidosAsync(loteMetadata, ct);
        EstrategiaDescarga estrategia = ProcesadorMetadata.Clasificar(conocidos.Pendientes.Count);

        if (estrategia == EstrategiaDescarga.PorFolio)
            await SolicitarFoliosAsync(conocidos.Pendientes, loteMetadata, ct);
        else if (estrategia == EstrategiaDescarga.PorPaquete
                 && !await _db.Lotes.AnyAsync(l =>
                        l.EmpresaId == loteMetadata.EmpresaId
                        && l.Tipo == loteMetadata.Tipo
                        && l.Modalidad == ModalidadSolicitud.Cfdi
                        && l.FechaInicio == loteMetadata.FechaInicio
                        && l.FechaFin == loteMetadata.FechaFin
                        && l.Estado != EstadoLote.Completado
                        && l.Estado != EstadoLote.Error
                        && l.Estado != EstadoLote.SinRespuestaSat, ct))
        {
            // Guarda: no se solicita el paquete si ya hay un lote por paquete de la misma
            // ventana que aun no termina (ni completado, ni con error, ni sin respuesta del SAT).
            await _solicitante.SolicitarAsync(
                loteMetadata.EmpresaId, loteMetadata.FechaInicio, loteMetadata.FechaFin, loteMetadata.Tipo, ct,
                loteMetadata.Origen);
        }
    }

    /// <summary>
    /// Paso por folio para la ventana de un lote, sin repetir la descarga de metadata ni
    /// validar la estrategia, con el mismo corte (<see cref="MaxFolioPorCorrida"/>). Devuelve
    /// los conocidos en la ventana y cuantos folios se solicitaron.
    /// </summary>
    public async Task<ResultadoFolioPorVentana> SolicitarFoliosDeVentanaAsync(
        LoteDescarga lote, CancellationToken ct)
    {
        ConocidosDeVentana conocidos = await ConsultarConocidosAsync(lote, ct);
        // No classification runs here, so folios are requested even when the pending count would
        // pick the package.
        int solicitados = await SolicitarFoliosAsync(conocidos.Pendientes, lote, ct);
        return new ResultadoFolioPorVentana(conocidos.EnVentana, solicitados);
    }

    /// <summary>
    /// Siguiente paso por folio de una empresa y tipo: la ventana va de la fecha más antigua a la
    /// más reciente de sus CFDI conocidos (emisor en Emitidas, receptor en Recibidas). Sin
    /// conocidos no se pide nada.
    /// </summary>
    public async Task<ResultadoFolioPorVentana> SolicitarSiguienteParaEmpresaAsync(
        int empresaId, TipoSolicitud tipo, CancellationToken ct)
    {
        var rfc = await _db.Empresas.Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);
        var conocidos = _db.Cfdis.Where(c => c.EmpresaId == empresaId && c.Estado == EstadoCfdi.Conocido);
        conocidos = tipo == TipoSolicitud.Emitidas
            ? conocidos.Where(c => c.RfcEmisor == rfc)
            : conocidos.Where(c => c.RfcReceptor == rfc);
        var fechas = await conocidos.Select(c => c.Fecha).ToListAsync(ct);
        if (fechas.Count == 0)
            return new ResultadoFolioPorVentana(0, 0);

        var ventana = new LoteDescarga
        {
            EmpresaId = empresaId,
            Tipo = tipo,
            Origen = OrigenLote.Automatico,
            FechaInicio = fechas.Min(),
            FechaFin = fechas.Max(),
        };
        return await SolicitarFoliosDeVentanaAsync(ventana, ct);
    }

    /// <summary>
    /// Lee los CFDI vigentes de la ventana del lote (<see cref="CfdiDescargado.Fecha"/>,
    /// <c>EmpresaId</c> y el RFC de la empresa del lado correspondiente al tipo de solicitud):
    /// el total en la ventana y la lista de pendientes, es decir los que no tienen un lote por
    /// folio de la empresa aun sin terminar.
    /// </summary>
    private async Task<ConocidosDeVentana> ConsultarConocidosAsync(
        LoteDescarga lote, CancellationToken ct)
    {
        // FirstAsync throws when the company id is not found, so a lot without its company fails
        // here instead of yielding an empty result.
        var empresaRfc = await _db.Empresas
            .Where(e => e.Id == lote.EmpresaId)
            .Select(e => e.Rfc)
            .FirstAsync(ct);
        // El limite superior es el dia siguiente al fin de la ventana.
        DateTime limite = lote.FechaFin.Date.AddDays(1);

        IQueryable<CfdiDescargado> consultable = _db.Cfdis.Where(c =>
            c.EmpresaId == lote.EmpresaId
            && c.Estado == EstadoCfdi.Conocido && !c.EsCancelado
            && c.Fecha >= lote.FechaInicio.Date
            && c.Fecha < limite);
        // Only Emitidos matches the company as issuer; every other type matches it as receiver.
        consultable = lote.Tipo == TipoSolicitud.Emitidas
            ? consultable.Where(c => c.RfcEmisor == empresaRfc)
            : consultable.Where(c => c.RfcReceptor == empresaRfc);

        // Counted before the pending filter, so the total includes CFDIs already covered by an
        // open folio lot.
        int enVentana = await consultable.CountAsync(ct);

        // A CFDI stays pending unless the company has a folio lot for its UUID still in progress;
        // finished, failed or unanswered lots do not block a new request.
        var pendientes = await consultable
            .Where(c => !_db.Lotes.Any(l => l.UuidFolio == c.Uuid && l.EmpresaId == lote.EmpresaId
                && l.Estado != EstadoLote.Completado && l.Estado != EstadoLote.Error
                && l.Estado != EstadoLote.SinRespuestaSat))
            .ToListAsync(ct);

        return new ConocidosDeVentana(enVentana, pendientes);
    }

    private async Task<int> SolicitarFoliosAsync(
        IReadOnlyList<CfdiDescargado> conocidos, LoteDescarga lote, CancellationToken ct)
    {
        // Oldest first, capped at MaxFolioPorCorrida: with 55 pending, 40 are requested and 15 are
        // left out of this run.
        List<CfdiDescargado> seleccion = conocidos
            .OrderBy(c => c.Fecha)
            .Take(MaxFolioPorCorrida)
            .ToList();
        // Requests go out one at a time, each using the CFDI's own Fecha as both start and end.
        foreach (CfdiDescargado cfdi in seleccion)
            await _solicitante.SolicitarAsync(
                lote.EmpresaId, cfdi.Fecha, cfdi.Fecha, lote.Tipo, ct, lote.Origen,
                modalidad: ModalidadSolicitud.Folio, uuidFolio: cfdi.Uuid);
        return seleccion.Count;
    }

    /// <summary>
    /// CFDIs conocidos de la ventana: total y la lista de pendientes de consulta por folio.
    /// </summary>
    private sealed record ConocidosDeVentana(int EnVentana, List<CfdiDescargado> Pendientes);
}
