/*
 * Tests the HTTPS certificate cycle against the database from BaseDePrueba and SistemaFalso.
 * SistemaFalso keeps the HTTPS bindings, SSL bindings, certificate store, firewall rules and
 * TsPlus files in collections and records every change in Cambios. Correr opens a fresh context
 * and runs one cycle at a fixed clock with site Sitio and HTTP port 8080. Guardar seeds entities
 * in a separate context that is saved first, so each run only sees committed rows. Certificates
 * are self-signed P-256 PFX files made for a domain with a chosen validity. The file also tests
 * reading a real TsPlus folder, picking the certificate that expires last, choosing the HTTP port
 * and describing who holds port 80.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DescargaXML.Certificados.Ciclo;
using DescargaXML.Certificados.Infraestructura;
using DescargaXML.Certificados.Logica;
using DescargaXML.Core.Certificados;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Tests.Core;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Certificados;

public class CicloCertificadosTests : IDisposable
{
    private const string Dominio = "agente.ejemplo.mx";
    /// <summary>
    /// All validity periods and timestamps are relative to this instant, which RelojFijo feeds to
    /// the cycle.
    /// </summary>
    private static readonly DateTime Ahora = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private readonly BaseDePrueba _base = new();
    private readonly SistemaFalso _sistema = new();
    /// <summary>
    /// Fresh random 32-byte key per test. It encrypts the seeded payloads here, and the cycle uses
    /// it to decrypt them.
    /// </summary>
    private readonly AesGcmSecretProtector _protector = new(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));

    public void Dispose() => _base.Dispose();

    private async Task Correr(bool soloDiagnostico = false)
    {
        // Each run gets its own context, so later reads in the test see only what the cycle saved.
        using var db = _base.Crear();
        await new CicloCertificados(db, _sistema, _protector, new RelojFijo(Ahora),
            new OpcionesCiclo("Sitio", 8080, soloDiagnostico), _ => { }).EjecutarAsync();
    }

    private void Guardar(params object[] entidades)
    {
        using var db = _base.Crear();
        db.AddRange(entidades);
        db.SaveChanges();
    }

    /// <summary>
    /// Certificate with CN and DNS SAN set to dominio, valid from diasDesde to diasVigencia days
    /// around Ahora, exported as PFX under contrasena, or with no password when it is null. The
    /// default start of 10 days ago makes it currently valid, while a positive diasDesde makes it
    /// not yet valid.
    /// </summary>
    private static byte[] Pfx(string dominio, int diasVigencia, string? contrasena, int diasDesde = -10)
    {
        using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var solicitud = new CertificateRequest($"CN={dominio}", llave, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(dominio);
        solicitud.CertificateExtensions.Add(san.Build());
        using var certificado = solicitud.CreateSelfSigned(Ahora.AddDays(diasDesde), Ahora.AddDays(diasVigencia));
        return certificado.Export(X509ContentType.Pfx, contrasena);
    }

    private static string Huella(byte[] pfx, string? contrasena)
    {
        using var certificado = X509CertificateLoader.LoadPkcs12(pfx, contrasena);
        return certificado.Thumbprint;
    }

    /// <summary>
    /// Store entry with the given thumbprint and name, valid from 10 days before Ahora to 30 days
    /// after.
    /// </summary>
    private static CertificadoEnAlmacen EnAlmacen(string huella, string nombre) =>
        new(huella, nombre, Ahora.AddDays(-10), Ahora.AddDays(30), true, "CA", true);

    [Fact]
    public async Task AtiendeSoloLaSolicitudMasViejaYAplicaElCertificadoDeTsPlus()
    {
        // a expires in 60 days and uses the TsPlus password; b expires in 30 days and has no
        // password. a is expected to be chosen because it expires later, even though b is listed
        // first.
        var a = Pfx(Dominio, 60, SeleccionTsPlus.ContrasenaTsPlus);
        var b = Pfx(Dominio, 30, null);
        _sistema.TsPlus = new(@"C:\TSplus\cert", [new PkcsTsPlus("b.pfx", b), new PkcsTsPlus("a.pfx", a)]);
        // VIEJA, named Control Agent, is expected to be removed from the store after applying,
        // while AJENA, with another name, stays.
        _sistema.Almacen.AddRange([EnAlmacen("VIEJA", "Control Agent"), EnAlmacen("AJENA", "Otro")]);
        // Two pending requests: a Quitar created 1 hour ago and a TsPlus request for port 8443
        // created 2 hours ago. Only the older one is served in this run.
        Guardar(new ConfiguracionHttps { Dominio = Dominio },
            new SolicitudCertificado { Tipo = TipoSolicitudCertificado.Quitar, CreadaUtc = Ahora.AddHours(-1) },
            new SolicitudCertificado { Modo = ModoCertificado.TsPlus, Dominio = Dominio, Puerto = 8443, CreadaUtc = Ahora.AddHours(-2) });

        await Correr();

        var huella = Huella(a, SeleccionTsPlus.ContrasenaTsPlus);
        // The single import uses the TsPlus password.
        Assert.Equal(SeleccionTsPlus.ContrasenaTsPlus, Assert.Single(_sistema.Importados).Contrasena);
        // Applying adds the HTTPS binding for 8443, the SSL binding keyed domain:port with the new
        // thumbprint, and the firewall rule on 8443.
        Assert.Equal([new BindingHttps(8443, Dominio)], _sistema.Https);
        Assert.Equal(huella, _sistema.SslCert[Dominio + ":8443"]);
        Assert.Equal(8443, _sistema.Firewall[ConstantesCertificados.NombreRegla]);
        Assert.Equal(["AJENA"], _sistema.Almacen.Select(c => c.Huella));

        using var db = _base.Crear();
        var solicitudes = db.SolicitudesCertificado.OrderBy(s => s.CreadaUtc).ToList();
        // solicitudes[0] is the older TsPlus request, now Aplicado at Ahora. The Quitar request
        // stays unattended for a later run.
        Assert.Equal((ResultadoCertificado?)ResultadoCertificado.Aplicado, solicitudes[0].Resultado);
        Assert.Equal(Ahora, solicitudes[0].AtendidaUtc);
        Assert.Equal("Certificado aplicado en el puerto 8443.", solicitudes[0].Mensaje);
        Assert.Null(solicitudes[1].AtendidaUtc);
        // The configuration becomes active and records the mode, the applied thumbprint and the
        // TsPlus file chosen, and one successful CertificadoHttps log is written.
        var config = db.ConfiguracionesHttps.Single();
        Assert.True(config.Activo);
        Assert.Equal((ModoCertificado.TsPlus, huella, "a.pfx"), (config.Modo!.Value, config.HuellaAplicada, config.TsPlusArchivo));
        var log = Assert.Single(db.Logs);
        Assert.Equal((TipoEvento.CertificadoHttps, true), (log.Tipo, log.Exito));
    }

    [Fact]
    public async Task LaRevisionAplicaElCertificadoRenovadoDeTsPlusSinReimportarloYLuegoNoTocaNada()
    {
        // The configuration already serves the old 30-day certificate on 8443. The TsPlus folder
        // now also holds a 90-day certificate that is already in the store, so no import is
        // expected.
        var viejo = Pfx(Dominio, 30, null);
        var nuevo = Pfx(Dominio, 90, SeleccionTsPlus.ContrasenaTsPlus);
        string huellaVieja = Huella(viejo, null), huellaNueva = Huella(nuevo, SeleccionTsPlus.ContrasenaTsPlus);
        _sistema.TsPlus = new(@"C:\TSplus\cert", [new PkcsTsPlus("cert.pfx", nuevo), new PkcsTsPlus("anterior.pfx", viejo)]);
        _sistema.Almacen.AddRange([EnAlmacen(huellaVieja, "Control Agent"), EnAlmacen(huellaNueva, "")]);
        _sistema.Https.Add(new BindingHttps(8443, Dominio));
        _sistema.SslCert[Dominio + ":8443"] = huellaVieja;
        Guardar(new ConfiguracionHttps { Dominio = Dominio, Puerto = 8443, Modo = ModoCertificado.TsPlus, HuellaAplicada = huellaVieja });

        await Correr();

        Assert.Empty(_sistema.Importados);
        // The SSL binding moves to the new thumbprint, and the old certificate leaves the store.
        Assert.Equal(huellaNueva, _sistema.SslCert[Dominio + ":8443"]);
        Assert.Equal([huellaNueva], _sistema.Almacen.Select(c => c.Huella));
        using (var db = _base.Crear())
        {
            Assert.Equal(huellaNueva, db.ConfiguracionesHttps.Single().HuellaAplicada);
            Assert.True(Assert.Single(db.Logs).Exito);
        }

        // A second run with nothing new records no further changes.
        var cambios = _sistema.Cambios.Count;
        await Correr();
        Assert.Equal(cambios, _sistema.Cambios.Count);
    }

    [Fact]
    public async Task UnaSolicitudFallidaQuedaAtendidaSinPayloadYSinTocarIis()
    {
        // Port 9443 is reported as already listening, so the oldest request fails on the port
        // check.
        _sistema.Escucha.Add(9443);
        // The middle request carries a payload for another domain. The newest carries a valid
        // payload, but its import is forced to fail.
        var otroDominio = new PayloadCertificadoManual("otro.ejemplo.mx", Pfx("otro.ejemplo.mx", 60, "pw"), "pw", null, null, null);
        var valido = new PayloadCertificadoManual(Dominio, Pfx(Dominio, 60, "pw"), "pw", null, null, null);
        Guardar(new ConfiguracionHttps { Dominio = Dominio },
            new SolicitudCertificado { Modo = ModoCertificado.TsPlus, Dominio = Dominio, Puerto = 9443, CreadaUtc = Ahora.AddHours(-3) },
            new SolicitudCertificado { Modo = ModoCertificado.Manual, Dominio = Dominio, Puerto = 8443, CreadaUtc = Ahora.AddHours(-2),
                PayloadCifrado = _protector.Protect(otroDominio.Serializar()) },
            new SolicitudCertificado { Modo = ModoCertificado.Manual, Dominio = Dominio, Puerto = 8443, CreadaUtc = Ahora.AddHours(-1),
                PayloadCifrado = _protector.Protect(valido.Serializar()) });
        _sistema.FallarImportacion = true;

        // Only one request is served per run: after the first run two remain unattended, and after
        // three runs none do.
        await Correr();
        using (var db = _base.Crear())
            Assert.Equal(2, db.SolicitudesCertificado.Count(s => s.AtendidaUtc == null));
        await Correr();
        await Correr();

        // None of the failures reaches the binding or SSL steps.
        Assert.DoesNotContain(_sistema.Cambios, c => c.StartsWith("AgregarBindingHttps") || c.StartsWith("AsociarSslCert"));
        using var db2 = _base.Crear();
        var solicitudes = db2.SolicitudesCertificado.OrderBy(s => s.CreadaUtc).ToList();
        // Every failed request is stamped Fallido at Ahora, and its encrypted payload is cleared.
        Assert.All(solicitudes, s => Assert.Equal((ResultadoCertificado.Fallido, Ahora, (string?)null),
            (s.Resultado!.Value, s.AtendidaUtc!.Value, s.PayloadCifrado)));
        // The import exception's internal text does not appear; the third message is generic.
        Assert.Equal(["El puerto 9443 ya lo usa otro programa o sitio de este servidor. Elige otro.",
                      "El certificado guardado no corresponde al dominio de la solicitud.",
                      "No se pudo aplicar el certificado. Revisa el registro del servidor."],
            solicitudes.Select(s => s.Mensaje));
        // One failed CertificadoHttps log per request, and the configuration's last result is
        // Fallido.
        Assert.All(db2.Logs, l => Assert.Equal((TipoEvento.CertificadoHttps, false), (l.Tipo, l.Exito)));
        Assert.Equal(3, db2.Logs.Count());
        Assert.Equal(ResultadoCertificado.Fallido, db2.ConfiguracionesHttps.Single().UltimoResultado);
    }

    [Fact]
    public async Task QuitarBorraCadaEnlaceHttpsSuSslCertYLaReglaPeroGuardaElDominio()
    {
        // Two HTTPS bindings with different domains, each with its SSL entry. Quitar is expected
        // to remove both, not only the configured domain's.
        _sistema.Https.AddRange([new BindingHttps(8443, Dominio), new BindingHttps(9443, "viejo.ejemplo.mx")]);
        _sistema.SslCert[Dominio + ":8443"] = "H1";
        _sistema.SslCert["viejo.ejemplo.mx:9443"] = "H2";
        _sistema.Firewall[ConstantesCertificados.NombreRegla] = 8443;
        Guardar(new ConfiguracionHttps { Dominio = Dominio, Puerto = 8443, Activo = true, Modo = ModoCertificado.Manual, HuellaAplicada = "H1" },
            new SolicitudCertificado { Tipo = TipoSolicitudCertificado.Quitar, CreadaUtc = Ahora.AddHours(-1) });

        await Correr();

        Assert.Empty(_sistema.Https);
        Assert.Empty(_sistema.SslCert);
        Assert.Empty(_sistema.Firewall);
        using var db = _base.Crear();
        var solicitud = db.SolicitudesCertificado.Single();
        Assert.Equal(ResultadoCertificado.Quitado, solicitud.Resultado);
        Assert.Equal("HTTPS quitado. El certificado queda en el almacén de Windows.", solicitud.Mensaje);
        var config = db.ConfiguracionesHttps.Single();
        // The configuration keeps its domain and port but loses the active flag, the mode and the
        // thumbprint.
        Assert.Equal((false, (ModoCertificado?)null, (string?)null, Dominio, 8443),
            (config.Activo, config.Modo, config.HuellaAplicada, config.Dominio, config.Puerto));
    }

    [Fact]
    public async Task ElDiagnosticoNoAtiendeNiCambiaNiGuarda()
    {
        // Diagnostic mode with a pending Quitar, an existing binding and a TsPlus certificate on
        // hand.
        _sistema.Https.Add(new BindingHttps(8443, Dominio));
        _sistema.TsPlus = new(@"C:\TSplus\cert", [new PkcsTsPlus("a.pfx", Pfx(Dominio, 60, null))]);
        Guardar(new ConfiguracionHttps { Dominio = Dominio, Puerto = 9000 },
            new SolicitudCertificado { Tipo = TipoSolicitudCertificado.Quitar, CreadaUtc = Ahora.AddHours(-1) });

        await Correr(soloDiagnostico: true);

        // No system change is made, the request stays open, the configuration keeps port 9000 with
        // TsPlus detection and last review unset, and no log is written.
        Assert.Empty(_sistema.Cambios);
        using var db = _base.Crear();
        Assert.Null(db.SolicitudesCertificado.Single().AtendidaUtc);
        var config = db.ConfiguracionesHttps.Single();
        Assert.Equal((false, 9000, (bool?)null, (DateTime?)null), (config.Activo, config.Puerto, config.TsPlusDetectado, config.UltimaRevisionUtc));
        Assert.Empty(db.Logs);
    }

    [Fact]
    public void LaCarpetaDeTsPlusSeLeeYSeEligeElVigenteQueMasTardaEnVencer()
    {
        var carpeta = Directory.CreateTempSubdirectory("tsplus").FullName;
        try
        {
            using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var solicitud = new CertificateRequest($"CN={Dominio}", llave, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(Dominio);
            solicitud.CertificateExtensions.Add(san.Build());
            // The PEM pair is valid until 90 days after Ahora, the same end as empate, so the two
            // tie on expiry.
            using var par = solicitud.CreateSelfSigned(Ahora.AddDays(-1), Ahora.AddDays(90));
            var empate = Pfx(Dominio, 90, null);
            File.WriteAllBytes(Path.Combine(carpeta, "b.P12"), empate);
            File.WriteAllText(Path.Combine(carpeta, "par.crt"), par.ExportCertificatePem());
            File.WriteAllText(Path.Combine(carpeta, "par.key"), llave.ExportPkcs8PrivateKeyPem());
            // a.pfx expires in 60 days under the TsPlus password, otro.pfx is for another domain,
            // futuro.pfx is not yet valid, and x.pfx uses a different password. The remaining
            // files are an unpaired .crt, an unpaired .key and a text file.
            File.WriteAllBytes(Path.Combine(carpeta, "a.pfx"), Pfx(Dominio, 60, SeleccionTsPlus.ContrasenaTsPlus));
            File.WriteAllBytes(Path.Combine(carpeta, "otro.pfx"), Pfx("otro.ejemplo.mx", 365, null));
            File.WriteAllBytes(Path.Combine(carpeta, "futuro.pfx"), Pfx(Dominio, 400, null, diasDesde: 5));
            File.WriteAllBytes(Path.Combine(carpeta, "x.pfx"), Pfx(Dominio, 500, "otra"));
            File.WriteAllText(Path.Combine(carpeta, "solo.crt"), "");
            File.WriteAllText(Path.Combine(carpeta, "huerfana.key"), "");
            File.WriteAllText(Path.Combine(carpeta, "leeme.txt"), "");

            // Every file is listed by name, usable or not. b.P12 is read as PKCS, and the
            // .crt/.key pair appears once under the .crt name.
            var leidos = LectorTsPlus.Leer(carpeta).ToDictionary(a => a.Nombre);

            Assert.Equal(["a.pfx", "b.P12", "futuro.pfx", "huerfana.key", "leeme.txt", "otro.pfx", "par.crt", "solo.crt", "x.pfx"], leidos.Keys.Order());
            Assert.IsType<PkcsTsPlus>(leidos["b.P12"]);
            Assert.IsType<ParPemTsPlus>(leidos["par.crt"]);
            Assert.Equal("falta su llave solo.key", Assert.IsType<ArchivoNoUsableTsPlus>(leidos["solo.crt"]).Motivo);
            Assert.Equal("es una llave sin su certificado huerfana.crt", Assert.IsType<ArchivoNoUsableTsPlus>(leidos["huerfana.key"]).Motivo);
            Assert.Equal("no es un .pfx ni un par .crt/.key", Assert.IsType<ArchivoNoUsableTsPlus>(leidos["leeme.txt"]).Motivo);

            // b.P12 y par.crt vencen igual: decide el nombre. Los demás no valen o no abren.
            var resultado = SeleccionTsPlus.Elegir(leidos.Values.Reverse(), Dominio, Ahora);
            Assert.Equal(("b.P12", Huella(empate, null)), (resultado.Elegido!.Archivo, resultado.Elegido.Huella));
            Assert.Null(resultado.ArchivoNoAbre);
            // Detalle holds one entry per input file, 9 here.
            Assert.Equal(9, resultado.Detalle.Count);
            // par.crt, expiring in 90 days, beats a.pfx, expiring in 60.
            Assert.Equal("par.crt", SeleccionTsPlus.Elegir([leidos["par.crt"], leidos["a.pfx"]], Dominio, Ahora).Elegido!.Archivo);

            // No certificate is usable here. x.pfx, protected by a password other than the TsPlus
            // one, is named in ArchivoNoAbre, while the corrupt bytes of danado.pfx are not
            // reported there, even when passed alone.
            var sinVigente = SeleccionTsPlus.Elegir([leidos["x.pfx"], new PkcsTsPlus("danado.pfx", [1, 2, 3]), leidos["otro.pfx"]], Dominio, Ahora);
            Assert.Null(sinVigente.Elegido);
            Assert.Equal("x.pfx", sinVigente.ArchivoNoAbre);
            Assert.Null(SeleccionTsPlus.Elegir([new PkcsTsPlus("danado.pfx", [1, 2, 3])], Dominio, Ahora).ArchivoNoAbre);
        }
        finally
        {
            Directory.Delete(carpeta, recursive: true);
        }
    }

    [Fact]
    public void ElPuertoHttpEsElGuardadoSiContestaEnLocalhostYElOchentaSoloLoOcupaOtroPrograma()
    {
        BindingHttp[] enlaces = [new("*", 80, "otro.mx"), new("10.0.0.5", 81, ""), new("127.0.0.1", 8081, "LOCALHOST"), new("[::1]", 8080, "")];
        // The stored port 8080 is kept because it has the [::1] binding.
        Assert.Equal(8080, DecisionPuertoHttp.Elegir(8080, enlaces));
        Assert.Equal(8081, DecisionPuertoHttp.Elegir(80, enlaces));
        Assert.Null(DecisionPuertoHttp.Elegir(80, enlaces[..2]));

        // Port 80 counts as occupied only with a PID other than PidHttpSys.
        Assert.False(EstadoPuerto80.Ocupado(null));
        Assert.False(EstadoPuerto80.Ocupado(ConstantesCertificados.PidHttpSys));
        Assert.True(EstadoPuerto80.Ocupado(1234));
        // PID 4 is described as HTTP.sys, or as the IIS site when a process and site name are
        // given. Other PIDs are described by process name and PID, or by the PID alone when no
        // process name is known. With no PID, the text is otro programa when the last argument is
        // true, and null in the false case shown.
        Assert.Equal("HTTP.sys", EstadoPuerto80.Quien(4, null, null, true));
        Assert.Equal("el sitio Web de IIS", EstadoPuerto80.Quien(4, "System", "Web", true));
        Assert.Equal("nginx (PID 1234)", EstadoPuerto80.Quien(1234, "nginx", null, true));
        Assert.Equal("el proceso 1234", EstadoPuerto80.Quien(1234, null, "Web", true));
        Assert.Equal("otro programa", EstadoPuerto80.Quien(null, null, null, true));
        Assert.Null(EstadoPuerto80.Quien(null, null, "Web", false));
    }

    private sealed class RelojFijo(DateTime ahora) : TimeProvider
    {
        /// <summary>
        /// Always returns Ahora. The value is UTC-kind, so the offset is zero.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => new(ahora);
    }

    /// <summary>IIS, http.sys, el almacén y el firewall en memoria; anota cada cambio.</summary>
    private sealed class SistemaFalso : ISistemaCertificados
    {
        public List<CertificadoEnAlmacen> Almacen { get; } = [];
        public List<BindingHttps> Https { get; } = [];
        public Dictionary<string, string> SslCert { get; } = [];
        public Dictionary<string, int> Firewall { get; } = [];
        public List<int> Escucha { get; } = [];
        public List<(byte[] Pfx, string Contrasena)> Importados { get; } = [];
        public List<string> Cambios { get; } = [];
        /// <summary>
        /// By default, no TsPlus folder and no files.
        /// </summary>
        public LecturaTsPlus TsPlus = new(null, []);
        public bool FallarImportacion;

        /// <summary>
        /// Returns every store entry whatever the domain, as a copy, so the cycle can remove
        /// entries while iterating.
        /// </summary>
        public IReadOnlyList<CertificadoEnAlmacen> CertificadosDelAlmacen(string dominio) => [.. Almacen];

        public string ImportarPfx(byte[] pfx, string contrasena)
        {
            Cambios.Add("ImportarPfx");
            // The change is recorded before the failure. The exception text is detail that the
            // failure test expects to stay out of the request message.
            if (FallarImportacion) throw new IOException("detalle interno");
            Importados.Add((pfx, contrasena));
            // The thumbprint is read back from the imported PFX with the same password.
            return Huella(pfx, contrasena);
        }

        public void QuitarDelAlmacen(string huella) { Cambios.Add("QuitarDelAlmacen " + huella); Almacen.RemoveAll(c => c.Huella == huella); }
        public LecturaTsPlus LeerTsPlus() => TsPlus;
        public string? RutaFisicaSitio(string sitio) => null;
        public IReadOnlyList<BindingHttps> BindingsHttps(string sitio) => [.. Https];
        public IReadOnlyList<BindingHttp> BindingsHttp(string sitio) => [];
        public void AgregarBindingHttps(string sitio, int puerto, string dominio) { Cambios.Add($"AgregarBindingHttps {puerto}"); Https.Add(new(puerto, dominio)); }
        public void QuitarBindingHttps(string sitio, BindingHttps binding) { Cambios.Add($"QuitarBindingHttps {binding.Puerto}"); Https.Remove(binding); }
        public IReadOnlyDictionary<int, string> PuertosDeSitios() => new Dictionary<int, string>();
        public IReadOnlyList<int> PuertosEnEscucha() => [.. Escucha];
        public int? PidEscuchando(int puerto) => null;
        public string? QuienUsaPuerto(int puerto) => null;
        public IReadOnlyList<(string Nombre, string? Ruta)> SitiosConRuta() => [];
        public string? HuellaSslCert(string hostnamePort) => SslCert.GetValueOrDefault(hostnamePort);
        /// <summary>
        /// Dictionary.Add throws if the key already has a binding, so an existing SSL binding has
        /// to be removed before a new one is added.
        /// </summary>
        public void AsociarSslCert(string hostnamePort, string huella) { Cambios.Add("AsociarSslCert " + hostnamePort); SslCert.Add(hostnamePort, huella); }
        public void QuitarSslCert(string hostnamePort) { Cambios.Add("QuitarSslCert " + hostnamePort); SslCert.Remove(hostnamePort); }
        /// <summary>
        /// Adding a rule name that already exists throws, just as with SSL bindings.
        /// </summary>
        public void AbrirFirewall(string regla, int puerto) { Cambios.Add("AbrirFirewall"); Firewall.Add(regla, puerto); }
        public void QuitarFirewall(string regla) { Cambios.Add("QuitarFirewall"); Firewall.Remove(regla); }
        /// <summary>
        /// Always reports exit code 1 with empty output.
        /// </summary>
        public (int Codigo, string Salida) EjecutarWinAcme(IReadOnlyList<string> argumentos) { Cambios.Add("EjecutarWinAcme"); return (1, ""); }
    }
}
