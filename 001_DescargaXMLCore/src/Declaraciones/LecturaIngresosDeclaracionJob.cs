using Hangfire;

using System.Threading;



namespace DescargaXML.Core.Declaraciones;



/// <summary>

/// Trabajo de lectura de ingresos de las declaraciones pendientes.

/// </summary>

public sealed class LecturaIngresosDeclaracionJob(ServicioIngresosDeclaracion servicio)
{
	/// <summary>
	/// Hangfire waits up to 60 seconds for a running instance to finish, then fails this run.
	/// </summary>
	[DisableConcurrentExecution(60)]

	public Task EjecutarAsync(CancellationToken ct) => servicio.LeerPendientesAsync(ct: ct);

}
