/*
 * Backup returns the label plus .bak, which is the path a later restore receives. Detached
 * launches are captured with their exact arguments instead of starting anything. Every other call
 * reports success: no jobs by default, a sysadmin login, ample disk space, a running pool, and a
 * site that answers unless Respuestas says otherwise.
 */
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace DescargaXML.Tests.Actualizador;

/// <summary>The Windows ports of the machine, answered from fields the test sets, with the calls recorded.</summary>
public sealed class EquipoFalso : ISqlAgente, IProcesos, IEspacioDisco, IServiciosWindows, IIis, IComprobadorSitio
{
    /// <summary>
    /// Running job count reported to the cycle. Its default of 0 lets an update proceed.
    /// </summary>
    public int JobsEnCurso;
    /// <summary>
    /// Credential handed to the cycle. It is read through a null-forgiving cast even though the
    /// field allows null.
    /// </summary>
    public string? Credencial = "cred";
    public string CarpetaRespaldo = Path.GetTempPath();
    /// <summary>
    /// Queued answers for the site check. Once the queue is empty, every check answers true.
    /// </summary>
    public Queue<bool> Respuestas = new();
    /// <summary>
    /// Entries such as detener Actualizador or respaldar antes_2.1.0, in call order. App-pool and
    /// site entries leave out the name.
    /// </summary>
    public List<string> Llamadas { get; } = [];
    public List<(string Ejecutable, IReadOnlyList<string> Argumentos)> Lanzados { get; } = [];

    public Task<int> ContarJobsEnCursoAsync(CancellationToken ct) => Task.FromResult(JobsEnCurso);
    public Task<string> LeerCredencialAsync(CancellationToken ct) => Task.FromResult(Credencial!);
    /// <summary>
    /// Returns label + .bak, which is the path later passed to RestaurarAsync.
    /// </summary>
    public Task<string> RespaldarAsync(string etiqueta, CancellationToken ct) { Llamadas.Add("respaldar " + etiqueta); return Task.FromResult(etiqueta + ".bak"); }
    public Task RestaurarAsync(string rutaBak, CancellationToken ct) { Llamadas.Add("restaurar " + rutaBak); return Task.CompletedTask; }
    public Task<long> TamanoBaseBytesAsync(CancellationToken ct) => Task.FromResult(1L);
    public Task<bool> EsSysadminAsync(CancellationToken ct) => Task.FromResult(true);
    public Task<string?> CarpetaRespaldoPredeterminadaAsync(CancellationToken ct) => Task.FromResult<string?>(CarpetaRespaldo);
    public Task<DateTimeOffset?> LeerSolicitudAsync(CancellationToken ct) => Task.FromResult<DateTimeOffset?>(null);

    public void LanzarDesacoplado(string ejecutable, IReadOnlyList<string> argumentos) => Lanzados.Add((ejecutable, argumentos));
    public Task<int> EjecutarAsync(string ejecutable, IReadOnlyList<string> argumentos, TimeSpan limite) => Task.FromResult(0);
    public Task<int> TerminarEnCarpetaAsync(string carpeta, TimeSpan espera) => Task.FromResult(0);

    /// <summary>
    /// A very large free-space figure, so disk space checks pass.
    /// </summary>
    public long BytesLibres(string ruta) => long.MaxValue / 4;

    public void Detener(string nombre, TimeSpan espera) => Llamadas.Add("detener " + nombre);
    public void Iniciar(string nombre) => Llamadas.Add("iniciar " + nombre);
    public void DetenerAppPool(string nombre) => Llamadas.Add("detener pool");
    public void IniciarAppPool(string nombre) => Llamadas.Add("iniciar pool");
    public void IniciarSitio(string nombre) => Llamadas.Add("iniciar sitio");
    public bool AppPoolIniciado(string nombre) => true;
    /// <summary>
    /// Takes the next queued answer, or true when none remain.
    /// </summary>
    public Task<bool> RespondeAsync(Uri url, TimeSpan limite) => Task.FromResult(Respuestas.Count == 0 || Respuestas.Dequeue());
}
