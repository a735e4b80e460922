/*
 * Drives the whole update cycle against a scripted server, real temporary folders and EquipoFalso.
 * The constructor writes a site with a.dll containing a1 and a signed installed manifest for
 * 2.0.0. Ciclo builds a server that offers 2.1.0 as immediate, serves the given signed manifest
 * and files looked up by SHA, and pairs it with a verifier that trusts only _llave under k1. The
 * tests then check the preparation and applier folders, the plan file, launched processes, the
 * report bodies posted, and the persisted state after job waits, resumes and queued reports.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Firma;
using Pelterio.Actualizaciones.Cliente.Http;
using Pelterio.Actualizaciones.Servicio;

namespace DescargaXML.Tests.Actualizador;

public class CicloActualizacionTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("ciclo").FullName;
    private readonly ECDsa _llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly EquipoFalso _equipo = new();
    private readonly RutasActualizador _rutas;
    private readonly ConfiguracionActualizador _config;
    /// <summary>
    /// Replaced on every Ciclo call and read afterwards by Reportes, so Ciclo must run before
    /// Reportes in each test.
    /// </summary>
    private ManejadorPrueba _manejador = null!;

    public CicloActualizacionTests()
    {
        _rutas = new RutasActualizador(_raiz);
        // Answers the fake's default backup folder query with the test root.
        _equipo.CarpetaRespaldo = _raiz;
        _config = new ConfiguracionActualizador(Path.Combine(_raiz, "sitio"), "Sitio", "Pool", 8080, "http://127.0.0.1:9",
            Path.Combine(_raiz, "servicio"), Path.Combine(_raiz, "aplicador"), Path.Combine(_raiz, "navegador"), "Actualizador", Path.Combine(_raiz, "cert"));
        Directory.CreateDirectory(_config.CarpetaSitio);
        File.WriteAllText(Path.Combine(_config.CarpetaSitio, "a.dll"), "a1");
        // Signed with the same key the verifier trusts, so the installed manifest reads back as
        // valid.
        ArchivoJson.Escribir(_rutas.ManifiestoInstalado, Firmar(_llave, "2.0.0", Archivo(DestinoArchivo.Sitio, "a.dll", "a1")));
    }

    public void Dispose()
    {
        _llave.Dispose();
        Directory.Delete(_raiz, recursive: true);
    }

    private static string Sha(string texto) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant();

    /// <summary>
    /// The size is the string length, which equals the UTF-8 byte count for ASCII contents such as
    /// a1 or ap2.
    /// </summary>
    private static ArchivoManifiesto Archivo(DestinoArchivo destino, string ruta, string contenido) => new(destino, ruta, contenido.Length, Sha(contenido));

    /// <summary>
    /// Signs a critical manifest with minimum version 2.0.0 and no steps, under key id k1.
    /// </summary>
    private static SobreManifiesto Firmar(ECDsa llave, string version, params ArchivoManifiesto[] archivos) =>
        new FirmadorManifiestos(llave, "k1").Firmar(new ManifiestoVersion(version, TipoVersion.Critica, "2.0.0", DateTimeOffset.UnixEpoch, "", archivos, []));

    // The update server as the test sets it: destination 2.1.0 (immediate), its manifest, the files by SHA and the reports.
    private CicloActualizacion Ciclo(SobreManifiesto manifiesto, params string[] contenidos)
    {
        _manejador = new ManejadorPrueba(s => s.RequestUri!.AbsolutePath switch
        {
            "/api/v1/actualizaciones" => ManejadorPrueba.Json(HttpStatusCode.OK,
                """{"instalada":"2.0.0","requiereInstaladorCompleto":false,"destino":{"version":"2.1.0","tipo":"critica","automatica":false,"inmediata":true},"disponibles":[]}"""),
            var r when r.EndsWith("/manifiesto") => ManejadorPrueba.Json(HttpStatusCode.OK, manifiesto.ASerializado()),
            var r when r.Contains("/archivos/") => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(contenidos.First(c => r.EndsWith(Sha(c)))),
            },
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        });
        var verificador = new VerificadorManifiestos(new Dictionary<string, string> { ["k1"] = _llave.ExportSubjectPublicKeyInfoPem() });
        return new CicloActualizacion(_config, _rutas, new ClienteActualizaciones(_manejador.Cliente()), _equipo, _equipo, _equipo,
            new HashesEnDisco(_config.Raices()), verificador, TimeProvider.System, NullLogger<CicloActualizacion>.Instance);
    }

    /// <summary>
    /// Bodies of the requests whose path ends in /reportes, in the order they were sent.
    /// </summary>
    private IEnumerable<string> Reportes() => _manejador.Recibidas.Where(r => r.Ruta.EndsWith("/reportes")).Select(r => r.Cuerpo);

    [Fact]
    public async Task DescargaPreparaCopiaElAplicadorYLoLanza()
    {
        // The target changes a.dll and ships a new Aplicador.exe for the Aplicador destination.
        var nuevo = Firmar(_llave, "2.1.0", Archivo(DestinoArchivo.Sitio, "a.dll", "a2"), Archivo(DestinoArchivo.Aplicador, "Aplicador.exe", "ap2"));

        await Ciclo(nuevo, "a2", "ap2").EjecutarAsync(default);

        // Downloaded content is stored under its hash in the version's preparation folder. The
        // applier executable is copied straight into its own folder before launch.
        Assert.Equal("a2", File.ReadAllText(Path.Combine(_rutas.CarpetaPreparacion("2.1.0"), Sha("a2"))));
        Assert.Equal("ap2", File.ReadAllText(Path.Combine(_config.CarpetaAplicador, "Aplicador.exe")));
        var plan = ArchivoJson.Leer<PlanAplicacion>(_rutas.PlanJson)!;
        Assert.Equal(["a.dll"], plan.Reemplazar.Select(a => a.Ruta));
        var (ejecutable, argumentos) = Assert.Single(_equipo.Lanzados);
        Assert.Equal(Path.Combine(_config.CarpetaAplicador, "Aplicador.exe"), ejecutable);
        // The applier gets the plan path and the data root, and exactly one report, with state
        // aplicando, is posted.
        Assert.Equal(["--plan", _rutas.PlanJson, "--datos", _raiz], argumentos);
        Assert.Contains("\"aplicando\"", Assert.Single(Reportes()));
    }

    [Fact]
    public async Task RechazaUnManifiestoFirmadoConOtraLlave()
    {
        using var otra = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // The manifest is signed with a key the verifier does not know.
        await Ciclo(Firmar(otra, "2.1.0", Archivo(DestinoArchivo.Sitio, "a.dll", "a2")), "a2").EjecutarAsync(default);

        Assert.Empty(_equipo.Lanzados);
        // Nothing is prepared or launched, and the single report carries rechazada with the code
        // manifiesto-invalido.
        Assert.False(Directory.Exists(_rutas.CarpetaPreparacion("2.1.0")));
        var reporte = Assert.Single(Reportes());
        Assert.Contains("\"rechazada\"", reporte);
        Assert.Contains("manifiesto-invalido", reporte);
    }

    [Fact]
    public async Task ConJobsEnCursoMasDeQuinceMinutosPosponeYLoReporta()
    {
        // Two jobs are running and waiting began 20 minutes ago, past the 15-minute limit, so the
        // cycle postpones instead of launching.
        _equipo.JobsEnCurso = 2;
        ArchivoJson.Escribir(_rutas.EstadoJson, EstadoActualizador.Vacio with { EsperandoJobsDesde = DateTimeOffset.UtcNow.AddMinutes(-20) });

        await Ciclo(Firmar(_llave, "2.1.0", Archivo(DestinoArchivo.Sitio, "a.dll", "a2")), "a2").EjecutarAsync(default);

        Assert.Empty(_equipo.Lanzados);
        Assert.Contains("jobs-en-curso", Assert.Single(Reportes()));
        // Postponing clears the wait start, so a later wait counts from zero.
        Assert.Null(ArchivoJson.Leer<EstadoActualizador>(_rutas.EstadoJson)!.EsperandoJobsDesde);
    }

    [Fact]
    public void ReanudaSoloUnPlanViejoSinResultado()
    {
        // This cycle is used only for ReanudarSiPendiente, so the empty manifest it serves is
        // never fetched.
        var ciclo = Ciclo(Firmar(_llave, "2.1.0"));
        var plan = new PlanAplicacion("2.1.0", "2.0.0", Firmar(_llave, "2.1.0"), _rutas.CarpetaPreparacion("2.1.0"), [], [], [],
            DateTimeOffset.UtcNow, false);

        ArchivoJson.Escribir(_rutas.PlanJson, plan);
        // A plan created just now is not resumed.
        Assert.False(ciclo.ReanudarSiPendiente());

        ArchivoJson.Escribir(_rutas.PlanJson, plan with { CreadoUtc = DateTimeOffset.UtcNow.AddMinutes(-5) });
        // A plan 5 minutes old with no result file is resumed. The applier is launched with
        // --reanudar as its last argument, and the stored plan's Reanudar flag is false
        // afterwards.
        Assert.True(ciclo.ReanudarSiPendiente());
        Assert.Equal("--reanudar", Assert.Single(_equipo.Lanzados).Argumentos[^1]);
        Assert.False(ArchivoJson.Leer<PlanAplicacion>(_rutas.PlanJson)!.Reanudar);

        File.WriteAllText(_rutas.ResultadoJson, "{}");
        // Once a result file exists, the plan is not resumed again.
        Assert.False(ciclo.ReanudarSiPendiente());
    }

    [Fact]
    public async Task LaColaDeReportesDescartaRechazosYGuardaLoQueNoSalio()
    {
        ArchivoJson.Escribir(_rutas.EstadoJson, EstadoActualizador.Vacio with
        {
            ReportesPendientes = [new("1.0.0", EstadoReporte.Aplicada, "", DateTimeOffset.UnixEpoch), new("1.1.0", EstadoReporte.Aplicada, "", DateTimeOffset.UnixEpoch)],
        });
        // With the installed manifest removed, the only requests recorded are the two queued
        // reports; exactly two are expected.
        File.Delete(_rutas.ManifiestoInstalado);
        // The 1.0.0 report gets a 409 with a JSON rejection and is dropped from the queue. The
        // 1.1.0 report gets a 503 and stays queued for a later cycle.
        var manejador = new ManejadorPrueba(s => s.RequestUri!.AbsolutePath.Contains("/1.0.0/")
            ? ManejadorPrueba.Json(HttpStatusCode.Conflict, """{"codigo":"version_no_encontrada","mensaje":"No existe."}""")
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var ciclo = new CicloActualizacion(_config, _rutas, new ClienteActualizaciones(manejador.Cliente()), _equipo, _equipo, _equipo,
            new HashesEnDisco(_config.Raices()), VerificadorManifiestos.Produccion(), TimeProvider.System, NullLogger<CicloActualizacion>.Instance);

        await ciclo.EjecutarAsync(default);

        Assert.Equal(["1.1.0"], ArchivoJson.Leer<EstadoActualizador>(_rutas.EstadoJson)!.ReportesPendientes.Select(r => r.Version));
        Assert.Equal(2, manejador.Recibidas.Count);
    }
}
