/*
 * Builds a payroll report for one company and period. GenerarAsync looks up the company RFC, then
 * loads the valid payroll CFDIs ("N") that company issued in the period, optionally narrowed to
 * one employee RFC. It hands their stored XML to LectorRecibosNomina, pairs each parsed payroll
 * node with its CFDI, and passes the pairs to CalculadoraNomina. Unreadable receipts are counted
 * rather than reported, and the elapsed time is logged and returned.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>Resultado del reporte de nómina: totales, indicadores y diagnóstico.</summary>
public sealed record ReporteNomina(
	string EmpresaRfc,
	DateTime FechaInicio,
	DateTime FechaFin,
	ResultadoNomina Resultado,
	int RecibosNoLeidos,
	long Milisegundos);

/// <summary>Lee los recibos y calcula el resumen.</summary>
public sealed class ServicioReporteNomina
{
	private readonly AppDbContext _db;
	private readonly IAlmacenArchivos _almacen;
	private readonly ILogger<ServicioReporteNomina> _logger;

	public ServicioReporteNomina(
		AppDbContext db, IAlmacenArchivos almacen, ILogger<ServicioReporteNomina> logger)
	{
		_db = db;
		_almacen = almacen;
		_logger = logger;
	}

	/// <summary>
	/// Genera el reporte para la solicitud dada con los recibos de nómina vigentes emitidos por la empresa.
	/// </summary>
	public async Task<ReporteNomina> GenerarAsync(
		SolicitudReporteNomina solicitud, CancellationToken ct)
	{
		// The timestamp is taken before the first query, so Milisegundos covers lookup, reading
		// and calculation.
		var inicio = System.Diagnostics.Stopwatch.GetTimestamp();

		var rfcEmpresa = await _db.Empresas.AsNoTracking()
			.Where(e => e.Id == solicitud.EmpresaId)
			.Select(e => e.Rfc)
			.FirstOrDefaultAsync(ct)
			?? "";

		// Sin RFC de empleado se reportan todos los recibos.
		var rfcEmpleado = string.IsNullOrWhiteSpace(solicitud.RfcEmpleado)
			? null
			: solicitud.RfcEmpleado.Trim().ToUpperInvariant();

		// When the company is not found, its RFC is "", no CFDI query runs, and the report is
		// built from an empty list.
		var cfdis = rfcEmpresa == ""
			? []
			: await _db.Cfdis.AsNoTracking()
			.Where(c => c.EmpresaId == solicitud.EmpresaId
				&& c.TipoComprobante == "N"
				&& c.RfcEmisor == rfcEmpresa
				&& (rfcEmpleado == null || c.RfcReceptor == rfcEmpleado))
			.PorPeriodoFlujo(solicitud.FechaInicio, solicitud.FechaFin)
			.PorEstatus(EstatusCfdiFiltro.Vigentes)
			.Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
			.ToListAsync(ct);

		var lectura = await LectorRecibosNomina.LeerAsync(_almacen, cfdis, ct);
		var cfdisPorId = cfdis.ToDictionary(c => c.Id);

		var recibos = new List<(CfdiDescargado Cfdi, Cfdi.NominaCfdi Nomina)>();
		// The count starts with reads that failed outright; receipts that were read but have no
		// payroll node are added below.
		var noLeidos = lectura.LecturasFallidas;

		foreach (var recibo in lectura.Recibos)
		{
			if (recibo.Nomina is null)
			{
				noLeidos++;
				continue;
			}

			// The indexer throws KeyNotFoundException if a receipt's CfdiId is not among the
			// queried CFDIs.
			recibos.Add((cfdisPorId[recibo.CfdiId], recibo.Nomina));
		}

		var resultado = CalculadoraNomina.Calcular(recibos, solicitud.TipoNomina);
		var milisegundos = (long)System.Diagnostics.Stopwatch.GetElapsedTime(inicio).TotalMilliseconds;

		_logger.LogInformation(
			"Reporte de nómina de la empresa {EmpresaId}: {Recibos} recibos leídos en {Milisegundos} ms, {NoLeidos} no leídos",
			solicitud.EmpresaId, recibos.Count, milisegundos, noLeidos);

		return new ReporteNomina(rfcEmpresa, solicitud.FechaInicio, solicitud.FechaFin, resultado, noLeidos, milisegundos);
	}
}
