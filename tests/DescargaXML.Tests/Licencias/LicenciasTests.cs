/*
 * Tests the licence library with keys made inside each test. FirmadorLicencias signs licences and
 * registration receipts, and VerificadorLicencias checks them by kid. EvaluadorLicencia turns a
 * licence, a receipt, the fingerprint, the active company count, a time span and persisted state
 * into a status, a reason and the remaining days. ClienteLicencias posts its requests through
 * ManejadorPrueba. When evaluations follow one another, each passes on NuevoEstadoPersistido, so a
 * grace period opened once keeps counting.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Pelterio.Licencias.Cliente.Contrato;
using Pelterio.Licencias.Cliente.Estado;
using Pelterio.Licencias.Cliente.Firma;
using Pelterio.Licencias.Cliente.Http;

namespace DescargaXML.Tests.Licencias;

public class LicenciasTests
{
    private const string Kid = "prueba-1";
    private const string Huella = "abc123";
    private static readonly DateTimeOffset Inicio = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    // Each test signs with a key it generates; the classes take the public key as an argument.
    private static (FirmadorLicencias Firmador, VerificadorLicencias Verificador) Llaves()
    {
        // Once this block disposes the ECDSA object, the private key lives on only as PEM inside
        // the signer.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var firmador = new FirmadorLicencias(ecdsa.ExportPkcs8PrivateKeyPem(), Kid);
        // The verifier maps each kid to a public key PEM, so an envelope naming any other kid
        // cannot verify.
        return (firmador, new VerificadorLicencias(new Dictionary<string, string> { [Kid] = firmador.ExportarLlavePublicaPem() }));
    }

    /// <summary>
    /// The expiry fills two date fields at once, and DiasGracia 7 is the grace the assertions later
    /// expect as remaining days.
    /// </summary>
    private static DatosLicencia Licencia(DateTimeOffset vence, int limite = 5) =>
        new(Guid.NewGuid(), "Cliente", "AAA010101AAA", Huella, vence, vence, limite, DiasGracia: 7, EmitidaEl: Inicio);

    /// <summary>
    /// No persisted dates and a zero span: the state a first run starts from.
    /// </summary>
    private static readonly EstadoPersistido Nuevo = new(null, null, TimeSpan.Zero);

    [Fact]
    public void SinRegistroQuedaBloqueada()
    {
        var (_, verificador) = Llaves();
        // With neither a licence nor a receipt, the result is blocked straight away, with no
        // grace.
        var r = new EvaluadorLicencia(verificador).Evaluar(null, null, Huella, 1, TimeSpan.Zero, Nuevo);
        Assert.Equal((EstadoLicencia.Bloqueada, MotivoLicencia.SinRegistro), (r.Estado, r.Motivo));
    }

    [Fact]
    public void LaPruebaCuentaDesdeElPrimerContactoFirmado()
    {
        var (firmador, verificador) = Llaves();
        // The receipt carries 15 and two timestamps ten days apart, and the expected 5 remaining
        // days is 15 minus those 10.
        var registro = firmador.FirmarRegistro(new DatosRegistro(Huella, Inicio, 15, null, Inicio.AddDays(10)));
        var evaluador = new EvaluadorLicencia(verificador);

        var dentro = evaluador.Evaluar(null, registro, Huella, 1, TimeSpan.Zero, Nuevo);
        Assert.Equal((EstadoLicencia.EnGracia, MotivoLicencia.SinActivar, 5), (dentro.Estado, dentro.Motivo, dentro.DiasRestantes));
        Assert.Equal(Inicio, dentro.NuevoEstadoPersistido.InicioGraciaUtc);

        // Six more days against 5 remaining, evaluated with the saved state, turn the result to
        // Bloqueada.
        var fuera = evaluador.Evaluar(null, registro, Huella, 1, TimeSpan.FromDays(6), dentro.NuevoEstadoPersistido);
        Assert.Equal((EstadoLicencia.Bloqueada, MotivoLicencia.SinActivar), (fuera.Estado, fuera.Motivo));
    }

    [Fact]
    public void VencimientoYLimiteDeEmpresasPasanPorLaGracia()
    {
        var (firmador, verificador) = Llaves();
        var evaluador = new EvaluadorLicencia(verificador);

        var vigente = evaluador.Evaluar(firmador.Firmar(Licencia(Inicio.AddDays(30))), null, Huella, 5, TimeSpan.Zero, Nuevo);
        Assert.Equal(EstadoLicencia.Vigente, vigente.Estado);

        // Three active companies against a limit of 2 open the full 7-day grace instead of
        // blocking at once.
        var exceso = evaluador.Evaluar(firmador.Firmar(Licencia(Inicio.AddDays(30), limite: 2)), null, Huella, 3, TimeSpan.Zero, Nuevo);
        Assert.Equal((EstadoLicencia.EnGracia, MotivoLicencia.ExcesoEmpresas, 7), (exceso.Estado, exceso.Motivo, exceso.DiasRestantes));

        var vencida = firmador.Firmar(Licencia(Inicio.AddDays(1)));
        // The licence expired a day after the signed reference. The next evaluation takes the
        // state this one returns, so the grace opened here carries over and the longer span ends
        // in Bloqueada.
        var gracia = evaluador.Evaluar(vencida, null, Huella, 1, TimeSpan.FromDays(3), Nuevo with { ReferenciaFirmadaUtc = Inicio });
        Assert.Equal((EstadoLicencia.EnGracia, MotivoLicencia.Vencida), (gracia.Estado, gracia.Motivo));
        var bloqueada = evaluador.Evaluar(vencida, null, Huella, 1, TimeSpan.FromDays(6), gracia.NuevoEstadoPersistido);
        Assert.Equal((EstadoLicencia.Bloqueada, MotivoLicencia.Vencida), (bloqueada.Estado, bloqueada.Motivo));
    }

    [Fact]
    public void LaFirmaRechazaDocumentosAlteradosOAjenos()
    {
        var (firmador, verificador) = Llaves();
        var (ajeno, _) = Llaves();
        var sobre = firmador.Firmar(Licencia(Inicio.AddDays(30)));
        Assert.True(verificador.Verificar(sobre).EsValida);

        // Decoding with the same serializer options and changing one field keeps the JSON well
        // formed, so only the signature check can reject it.
        var datos = JsonSerializer.Deserialize<DatosLicencia>(Convert.FromBase64String(sobre.Datos), SerializacionLicencias.Opciones)! with { LimiteEmpresas = 999 };
        var alterado = sobre with { Datos = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(datos, SerializacionLicencias.Opciones)) };
        Assert.Equal("La firma no es válida.", verificador.Verificar(alterado).Error);
        // A key pair from another Llaves call signs under the same kid, but the verifier holds
        // only its own public key.
        Assert.False(verificador.Verificar(ajeno.Firmar(Licencia(Inicio.AddDays(30)))).EsValida);
        // The same bytes, but under a kid the verifier has no key for.
        Assert.False(verificador.Verificar(sobre with { Kid = "otra" }).EsValida);

        // A licence signature never passes as a registration receipt: the receipt is signed with a prefix.
        Assert.False(verificador.VerificarRegistro(new SobreRegistro(Kid, sobre.Datos, sobre.Firma)).EsValida);
    }

    [Fact]
    public async Task ElClienteEnviaLasSolicitudesYLeeLosRechazos()
    {
        // Routes by path: 400 and 403 carry JSON rejections, and any other path gets a 502 with an
        // HTML body that is not JSON.
        var manejador = new ManejadorPrueba(s => s.RequestUri!.AbsolutePath switch
        {
            "/api/v1/activaciones" => ManejadorPrueba.Json(HttpStatusCode.BadRequest, """{"codigo":"clave_invalida","mensaje":"Clave no válida."}"""),
            "/api/v1/renovaciones" => ManejadorPrueba.Json(HttpStatusCode.Forbidden, """{"codigo":"revocada","mensaje":"Revocada."}"""),
            _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html/>") },
        });
        var cliente = new ClienteLicencias(manejador.Cliente());

        var activacion = await cliente.ActivarAsync(new SolicitudActivacion("CLAVE-1", Huella, "equipo", "2.0.0", 3));
        Assert.Equal(CodigosApi.ClaveInvalida, activacion.Rechazo?.Codigo);
        Assert.False(activacion.Aceptado);

        var renovacion = await cliente.RenovarAsync("cred", new SolicitudRenovacion(Huella, "equipo", "2.0.0", 3));
        // A 403 with code revocada maps to the Revocada blocking reason.
        Assert.Equal(MotivoLicencia.Revocada, renovacion.MotivoBloqueo);

        var registro = await cliente.RegistrarAsync(new SolicitudRegistro(Huella, "equipo", "2.0.0", 0));
        Assert.Null(registro.Rechazo);
        // A non-JSON 502 becomes a network error that quotes the status code, not a rejection.
        Assert.Equal("El servidor de licencias respondió 502.", registro.ErrorRed);

        Assert.Equal(["/api/v1/activaciones", "/api/v1/renovaciones", "/api/v1/registros"], manejador.Recibidas.Select(r => r.Ruta));
        // Only the renewal sends the credential, as a Bearer header.
        Assert.Equal([null, "Bearer cred", null], manejador.Recibidas.Select(r => r.Autorizacion));
        using var cuerpo = JsonDocument.Parse(manejador.Recibidas[0].Cuerpo);
        // The body uses camelCase property names.
        Assert.Equal("CLAVE-1", cuerpo.RootElement.GetProperty("clave").GetString());
        Assert.Equal(3, cuerpo.RootElement.GetProperty("empresasActivas").GetInt32());
    }
}
