/*
 * Refuses to run outside Windows (exit 1) and rejects bad arguments (exit 2). Otherwise it runs
 * the applier with the real effects provider and the system clock.
 */
using Pelterio.Actualizaciones.Aplicador;

if (!OperatingSystem.IsWindows())
{
    Console.Error.WriteLine("Pelterio.Actualizaciones.Aplicador solo corre en Windows (IIS, servicios y SQL Server).");
    return 1;
}

if (!ArgumentosAplicador.TryParse(args, out var argumentos, out var error))
{
    Console.Error.WriteLine(error);
    Console.Error.WriteLine(ArgumentosAplicador.Uso);
    return 2;
}

return await Aplicacion.EjecutarAsync(
    argumentos!,
    ProveedorEfectos.Crear,
    TimeProvider.System);
