/*
 * Runs the plan executor against real temporary folders and the recording fake EquipoFalso.
 * Preparar lays out a site holding a.dll and retirado.dll, a 2.1.0 preparation folder with new
 * content stored under a hash-named file, and a plan that replaces a.dll, adds bin/b.dll and
 * deletes retirado.dll. Each test runs the plan, then checks the site files, the
 * installed-manifest file and the machine calls in the order they were made.
 */
using Pelterio.Actualizaciones.Aplicador;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Http;

namespace DescargaXML.Tests.Actualizador;

public class AplicadorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, and Dispose deletes it with everything
    /// inside.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("aplicador").FullName;
    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    private (EjecutorPlan, PlanAplicacion, EquipoFalso, string Sitio) Preparar()
    {
        var sitio = Path.Combine(_raiz, "sitio");
        Directory.CreateDirectory(sitio);
        File.WriteAllText(Path.Combine(sitio, "a.dll"), "viejo");
        File.WriteAllText(Path.Combine(sitio, "retirado.dll"), "retirado");
        var preparacion = Path.Combine(_raiz, "preparacion", "2.1.0");
        Directory.CreateDirectory(preparacion);
        // Both plan entries name this one prepared file, so a.dll and bin/b.dll both receive the
        // content nuevo.
        var sha = new string('a', 64);
        File.WriteAllText(Path.Combine(preparacion, sha), "nuevo");

        var config = new ConfiguracionActualizador(sitio, "Sitio", "Pool", 8080, "http://127.0.0.1:9",
            Path.Combine(_raiz, "servicio"), Path.Combine(_raiz, "aplicador"), Path.Combine(_raiz, "navegador"), "Actualizador", Path.Combine(_raiz, "cert"));
        var plan = new PlanAplicacion("2.1.0", "2.0.0", new SobreManifiesto("k", "e30=", ""), preparacion,
            [new ArchivoManifiesto(DestinoArchivo.Sitio, "a.dll", 5, sha), new ArchivoManifiesto(DestinoArchivo.Sitio, "bin/b.dll", 5, sha)],
            [new ArchivoEliminar(DestinoArchivo.Sitio, "retirado.dll")], [], DateTimeOffset.UtcNow, false);
        var equipo = new EquipoFalso();
        // One fake fills every port of Efectos, so service, pool, backup and site calls all land
        // in the same Llamadas list.
        var efectos = new Efectos(equipo, equipo, equipo, equipo, equipo, equipo);
        return (new EjecutorPlan(config, _raiz, efectos, TimeProvider.System), plan, equipo, sitio);
    }

    [Fact]
    public async Task AplicaElPlanYEscribeElManifiestoInstalado()
    {
        var (ejecutor, plan, equipo, sitio) = Preparar();

        var resultado = await ejecutor.EjecutarAsync(plan, default);

        Assert.Equal(EstadoReporte.Aplicada, resultado.Estado);
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(sitio, "a.dll")));
        Assert.True(File.Exists(Path.Combine(sitio, "bin", "b.dll")));
        Assert.False(File.Exists(Path.Combine(sitio, "retirado.dll")));
        Assert.True(File.Exists(new RutasActualizador(_raiz).ManifiestoInstalado));
        // The Actualizador service and the pool are stopped before the backup labelled
        // antes_2.1.0. Only then are the pool and site started again.
        Assert.Equal(["detener Actualizador", "detener pool", "respaldar antes_2.1.0", "iniciar pool", "iniciar sitio"], equipo.Llamadas);
    }

    [Fact]
    public async Task SiElSitioNoRespondeRevierteArchivosYBase()
    {
        var (ejecutor, plan, equipo, sitio) = Preparar();
        // The first site check answers false and the second true. A single failed check after
        // applying is therefore enough to trigger the revert this test expects.
        equipo.Respuestas = new([false, true]);

        var resultado = await ejecutor.EjecutarAsync(plan, default);

        Assert.Equal(EstadoReporte.Revertida, resultado.Estado);
        Assert.Equal(CodigosReporte.Mensaje("sitio-no-responde"), resultado.Mensaje);
        // The revert restores a.dll's old content and the deleted retirado.dll, and removes the
        // newly added bin/b.dll.
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(sitio, "a.dll")));
        Assert.Equal("retirado", File.ReadAllText(Path.Combine(sitio, "retirado.dll")));
        Assert.False(File.Exists(Path.Combine(sitio, "bin", "b.dll")));
        // Restore receives the .bak path that the fake's backup returned.
        Assert.Contains("restaurar antes_2.1.0.bak", equipo.Llamadas);
        // No installed manifest is written when the update is reverted.
        Assert.False(File.Exists(new RutasActualizador(_raiz).ManifiestoInstalado));
    }
}
