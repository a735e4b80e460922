/*
 * Exercises the update client's separate pieces without a real server: the manifest validator,
 * ECDSA signing and verification, the diff between installed and target manifests, the
 * apply-or-wait decision, and the HTTP client. Manifests come from one helper with a fixed 2.0.0
 * minimum version. Hashes are recomputed inline as lowercase hex SHA-256 of UTF-8 text, so
 * expected values match what the client computes. The HTTP tests route each request by path
 * through ManejadorPrueba. They then check the recorded paths and the Authorization header, which
 * shows the URL shape and the credential handling.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Firma;
using Pelterio.Actualizaciones.Cliente.Http;
using Pelterio.Actualizaciones.Cliente.Programacion;

namespace DescargaXML.Tests.Actualizaciones;

public class ActualizacionesTests
{
    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes. For example, Sha("contenido") is both the
    /// download path segment and the hash the client checks the body against.
    /// </summary>
    private static string Sha(string texto) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant();

    /// <summary>
    /// Optional-type manifest with minimum version 2.0.0, empty notes and no special steps. The
    /// validator test expects a 2.1.0 manifest built this way, with one well-formed file, to
    /// produce no errors.
    /// </summary>
    private static ManifiestoVersion Manifiesto(string version, params ArchivoManifiesto[] archivos) =>
        new(version, TipoVersion.Opcional, "2.0.0", DateTimeOffset.UnixEpoch, "", archivos, []);

    /// <summary>
    /// Answers installed-hash queries from a dictionary keyed by path only, ignoring the
    /// destination. A path that is not in the dictionary yields null.
    /// </summary>
    private sealed class Disco(Dictionary<string, string> hashes) : IHashesInstalados
    {
        public string Sha256De(DestinoArchivo destino, string ruta) => hashes.GetValueOrDefault(ruta)!;
    }

    [Fact]
    public void ElValidadorReportaCadaProblemaDelManifiesto()
    {
        Assert.Empty(ValidadorManifiesto.Validar(Manifiesto("2.1.0", new ArchivoManifiesto(DestinoArchivo.Sitio, "bin/a.dll", 1, Sha("a")))));

        // One manifest that breaks every rule at once: a critical 2.1.0 with minimum 1.9.0, a path
        // with a parent segment, paths under almacen/, a hash that is not 64 hex digits, a
        // negative size and a step file name containing a directory. The expected list fixes both
        // which messages appear and their order, so the validator collects every problem instead
        // of stopping at the first.
        var errores = ValidadorManifiesto.Validar(new ManifiestoVersion("2.1.0", TipoVersion.Critica, "1.9.0", DateTimeOffset.UnixEpoch, "",
            [
                new(DestinoArchivo.Sitio, "../web.config", 1, Sha("a")),
                new(DestinoArchivo.Sitio, "almacen/x.xml", 1, Sha("b")),
                new(DestinoArchivo.Servicio, "almacen/x.xml", -1, "ABC"),
            ],
            [new PasoEspecial(TipoPaso.InstalarHostingBundle, new ArchivoPaso("dir/hb.exe", 1, Sha("c")))]));
        Assert.Equal(
        [
            "La versión 2.1.0 debe tener como versión mínima 2.0.0 o superior.",
            "La ruta ../web.config contiene segmentos no permitidos.",
            "La ruta almacen/x.xml apunta a datos del cliente.",
            "SHA-256 inválido para almacen/x.xml.",
            "Tamaño negativo para almacen/x.xml.",
            "Nombre de archivo de paso inválido: dir/hb.exe.",
        ], errores);
    }

    [Fact]
    public void LaFirmaDelManifiestoRechazaDocumentosAlteradosOAjenos()
    {
        // Two independent P-256 keys. The verifier knows only the public half of llave, under id
        // k1, so a manifest signed by otra but labelled k1 must still be refused.
        using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verificador = new VerificadorManifiestos(new Dictionary<string, string> { ["k1"] = llave.ExportSubjectPublicKeyInfoPem() });
        var manifiesto = Manifiesto("2.1.0", new ArchivoManifiesto(DestinoArchivo.Sitio, "a.dll", 1, Sha("a")));

        var sobre = new FirmadorManifiestos(llave, "k1").Firmar(manifiesto);
        Assert.Equal("2.1.0", verificador.Verificar(sobre).Manifiesto?.Version);

        // Decodes the signed payload, changes the version text and re-encodes it while keeping the
        // original signature, so verification has to notice that Datos no longer matches.
        var alterado = Encoding.UTF8.GetString(Convert.FromBase64String(sobre.Datos)).Replace("2.1.0", "2.9.0");
        Assert.Equal("La firma del manifiesto no es válida.",
            verificador.Verificar(sobre with { Datos = Convert.ToBase64String(Encoding.UTF8.GetBytes(alterado)) }).Error);
        Assert.Equal("La firma del manifiesto no es válida.", verificador.Verificar(new FirmadorManifiestos(otra, "k1").Firmar(manifiesto)).Error);
        // The production verifier does not hold this test key, so a sobre signed with it is not
        // valid there.
        Assert.False(VerificadorManifiestos.Produccion().Verificar(sobre).EsValido);
    }

    [Fact]
    public void LasDiferenciasDescarganLoCambiadoUnaVezYBorranLoRetirado()
    {
        // Installed 2.0.0 lists a.dll, viejo.dll and logs/hoy.txt. Only viejo.dll is expected in
        // Eliminar, so logs/hoy.txt is kept even though the target no longer lists it.
        var instalado = Manifiesto("2.0.0",
            new(DestinoArchivo.Sitio, "a.dll", 1, Sha("a")),
            new(DestinoArchivo.Sitio, "viejo.dll", 1, Sha("v")),
            new(DestinoArchivo.Sitio, "logs/hoy.txt", 1, Sha("l")));
        // Target: a.dll with the same hash but a new size, b.dll with one hash under both Sitio
        // and Servicio, and instalacion.json.
        var destino = Manifiesto("2.1.0",
            new(DestinoArchivo.Sitio, "a.dll", 10, Sha("a")),
            new(DestinoArchivo.Sitio, "b.dll", 10, Sha("b2")),
            new(DestinoArchivo.Servicio, "b.dll", 10, Sha("b2")),
            new(DestinoArchivo.Sitio, "instalacion.json", 5, Sha("i")));

        // The disk already holds a.dll with the target hash, so a.dll needs no download.
        var plan = CalculadorDiferencias.Calcular(destino, instalado, new Disco(new() { ["a.dll"] = Sha("a") }));

        // b.dll appears once in Descargar even though two entries share its hash. The byte total
        // of 10 counts that single download, and instalacion.json is not downloaded at all.
        Assert.Equal(["b.dll"], plan.Descargar.Select(a => a.Ruta));
        Assert.Equal(2, plan.Reemplazar.Count);
        Assert.Equal(10, plan.BytesPorDescargar);
        Assert.Equal([new ArchivoEliminar(DestinoArchivo.Sitio, "viejo.dll")], plan.Eliminar);
    }

    [Fact]
    public void ElDecisorRespetaPreparacionVentanaAprobacionYJobs()
    {
        // tres is 03:00 UTC and mediodia is 12:00 UTC. The decision sees only the target flags
        // (automatic, immediate, prepared), the current time, the running job count and when
        // waiting for jobs began.
        var v = VersionProducto.Parse("2.1.0");
        var tres = new DateTimeOffset(2026, 5, 1, 3, 0, 0, TimeSpan.Zero);
        var mediodia = tres.AddHours(9);
        AccionAplicacion Decidir(bool automatica, bool inmediata, bool preparada, DateTimeOffset ahora, int jobs = 0, DateTimeOffset? desde = null) =>
            DecisorAplicacion.Decidir(new DestinoPendiente(v, automatica, inmediata, preparada), ahora, jobs, desde).Accion;

        // A target that is not prepared waits, even when it is automatic and immediate.
        Assert.Equal(AccionAplicacion.Esperar, Decidir(true, true, preparada: false, tres));
        // An automatic, non-immediate target applies at 03:00 but waits at noon, so it depends on
        // a time window that contains 03:00 and not 12:00.
        Assert.Equal(AccionAplicacion.Aplicar, Decidir(true, false, true, tres));
        Assert.Equal(AccionAplicacion.Esperar, Decidir(true, false, true, mediodia));
        // Without the automatic or immediate flag, the target waits even inside the 03:00 window.
        Assert.Equal(AccionAplicacion.Esperar, Decidir(false, false, true, tres));
        // Immediate applies at noon even when the automatic flag is off.
        Assert.Equal(AccionAplicacion.Aplicar, Decidir(false, true, true, mediodia));
        // With 2 jobs running, 14 minutes of waiting still gives EsperarJobs, while exactly 15
        // minutes gives Posponer, so the limit is inclusive at 15 minutes.
        Assert.Equal(AccionAplicacion.EsperarJobs, Decidir(true, false, true, tres, jobs: 2, desde: tres.AddMinutes(-14)));
        Assert.Equal(AccionAplicacion.Posponer, Decidir(true, false, true, tres, jobs: 2, desde: tres.AddMinutes(-15)));
    }

    [Fact]
    public async Task ElClienteConsultaDescargaYLeeLosRechazos()
    {
        // The query returns a critical, automatic 2.1.0 target. Any manifest path returns a 404
        // with a JSON rejection. Every other path, including file downloads, returns the 9-byte
        // body contenido.
        var manejador = new ManejadorPrueba(s => s.RequestUri!.AbsolutePath switch
        {
            "/api/v1/actualizaciones" => ManejadorPrueba.Json(HttpStatusCode.OK,
                """{"instalada":"2.0.0","requiereInstaladorCompleto":false,"destino":{"version":"2.1.0","tipo":"critica","automatica":true,"inmediata":false},"disponibles":[]}"""),
            var r when r.EndsWith("/manifiesto") => ManejadorPrueba.Json(HttpStatusCode.NotFound, """{"codigo":"version_no_encontrada","mensaje":"No existe."}"""),
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("contenido") },
        });
        var cliente = new ClienteActualizaciones(manejador.Cliente());

        var consulta = await cliente.ConsultarAsync("cred", VersionProducto.Parse("2.0.0"));
        // The lowercase JSON value critica is read into TipoVersion.Critica.
        Assert.Equal((TipoVersion.Critica, true), (consulta.Valor!.Destino.Tipo, consulta.Valor.Destino.Automatica));

        var manifiesto = await cliente.ObtenerManifiestoAsync("cred", "2.1.0");
        // A JSON error body is surfaced as Rechazo, carrying the server's code and message.
        Assert.Equal(("version_no_encontrada", "No existe."), (manifiesto.Rechazo!.Codigo, manifiesto.Rechazo.Mensaje));

        using var bueno = new MemoryStream();
        // Requesting the hash of contenido writes the body and reports 9 bytes.
        Assert.Equal(9, (await cliente.DescargarArchivoAsync("cred", Sha("contenido"), bueno)).Valor?.Bytes);
        // Asking for the hash of otro while the server sends contenido yields no value and an
        // ErrorRed, rather than a Rechazo.
        var malo = await cliente.DescargarArchivoAsync("cred", Sha("otro"), new MemoryStream());
        Assert.Null(malo.Valor);
        Assert.NotNull(malo.ErrorRed);

        // The query passes the installed version in the query string, the manifest URL embeds the
        // version, the file URL embeds the hash, and every call sends the credential as a Bearer
        // token.
        Assert.Equal("/api/v1/actualizaciones?instalada=2.0.0", manejador.Recibidas[0].Ruta);
        Assert.Equal("/api/v1/actualizaciones/2.1.0/manifiesto", manejador.Recibidas[1].Ruta);
        Assert.Equal($"/api/v1/actualizaciones/archivos/{Sha("contenido")}", manejador.Recibidas[2].Ruta);
        Assert.All(manejador.Recibidas, r => Assert.Equal("Bearer cred", r.Autorizacion));
    }

    [Fact]
    public async Task UnErrorIlegibleAlReportarVuelveComoFalloIgualQueEnLasConsultas()
    {
        // Every request gets a 500 whose body is HTML rather than JSON.
        var manejador = new ManejadorPrueba(_ => ManejadorPrueba.Json(HttpStatusCode.InternalServerError, "<html/>"));
        var cliente = new ClienteActualizaciones(manejador.Cliente());

        var reporte = await cliente.ReportarAsync("cred", "2.1.0", new SolicitudReporte(EstadoReporte.Fallida, null));
        var consulta = await cliente.ConsultarAsync("cred", VersionProducto.Parse("2.0.0"));

        // Reporting and querying turn an unreadable error body into the same ErrorRed text.
        Assert.Equal("Respuesta ilegible del servidor de actualizaciones.", reporte.ErrorRed);
        Assert.Equal(reporte.ErrorRed, consulta.ErrorRed);
    }
}
