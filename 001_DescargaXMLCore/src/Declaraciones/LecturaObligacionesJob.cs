using Hangfire;

using System.Threading;



namespace DescargaXML.Core.Declaraciones;



/// <summary>

/// Trabajo de lectura de obligaciones pendientes.

/// </summary>

public sealed class LecturaObligacionesJob(ServicioObligaciones servicio)
{
	/// <summary>
	/// Hangfire waits up to 60 seconds for a running instance to finish, then fails this run.
	/// </summary>
	[DisableConcurrentExecution(60)]

	public Task EjecutarAsync(CancellationToken ct) => servicio.LeerPendientesAsync(ct);

}
