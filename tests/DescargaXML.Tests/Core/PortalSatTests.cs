/*
 * Tests the portal-download attempt flow, using fakes for the portal, the waits and secret
 * protection. Scheduled constancia runs go company by company through ServicioIntentosPortalSat,
 * which records each attempt and stops the run after two login errors. Manual requests are queued
 * once and then run by IntentoPortalSatJob through the service registered for their document type.
 * Other tests check that the mailbox skips a company already tried today, and that an acuse with
 * an amount marks the declaration unpaid.
 */
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Tests.Core;

public class PortalSatTests
{
    /// <summary>
    /// Returns at once, so pauses between companies cost no time in tests.
    /// </summary>
    private sealed class SinEspera : IEsperaPortalSat
    {
        public Task EsperarAsync(TimeSpan duracion, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// Protect adds a marker prefix and Unprotect cuts the same number of characters, so a seeded
    /// password written as the marker plus text decrypts to that text.
    /// </summary>
    private sealed class ProtectorFalso : ISecretProtector
    {
        public string Protect(string plaintext) => "cifrado:" + plaintext;
        public string Unprotect(string token) => token["cifrado:".Length..];
    }

    /// <summary>El portal del SAT: entrega una constancia a los RFC dados y a los demás su página de error de entrada.</summary>
    private sealed class PortalFalso(params string[] conConstancia) : IClientePortalSat
    {
        /// <summary>
        /// Each constancia call records the RFC and the decrypted password, so tests can check
        /// which companies were tried, in what order and with which credential.
        /// </summary>
        public readonly List<(string Rfc, string Password)> Pedidos = [];
        /// <summary>
        /// A test sets this to answer declaration queries; if it is left null, that query throws
        /// NotSupportedException.
        /// </summary>
        public ResultadoDeclaraciones? Declaraciones;

        public Task<ResultadoConstancia> DescargarConstanciaAsync(CredencialesEfirma credenciales, string rfc, CancellationToken ct)
        {
            Pedidos.Add((rfc, credenciales.Password));
            // RFCs given to the constructor get an OK result whose bytes have text before a PDF
            // header. Any other RFC gets a failure at step 2 with a login-error message.
            return Task.FromResult(conConstancia.Contains(rfc)
                ? ResultadoConstancia.Ok("basura%PDF-1.4 constancia"u8.ToArray())
                : ResultadoConstancia.Fallo(2, "El portal respondió su página de error: no se inició sesión"));
        }

        /// <summary>
        /// The remaining documents are not exercised here and throw.
        /// </summary>
        public Task<ResultadoOpinion> DescargarOpinionAsync(CredencialesEfirma c, string rfc, CancellationToken ct) => throw new NotSupportedException();
        public Task<ResultadoDeclaraciones> ConsultarDeclaracionesAsync(CredencialesEfirma c, string rfc, ConsultaDeclaraciones consulta, CancellationToken ct) => Task.FromResult(Declaraciones ?? throw new NotSupportedException());
        public Task<ResultadoContabilidad> ConsultarContabilidadAsync(CredencialesEfirma c, string rfc, ConsultaContabilidad consulta, CancellationToken ct) => throw new NotSupportedException();
        public Task<ResultadoVisor> ConsultarVisorAsync(CredencialesEfirma c, string rfc, ConsultaVisor consulta, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task LaConstanciaSeIntentaPorEmpresaYLaCorridaSeCortaTrasDosErroresDeEntrada()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        // Certificate, key and encrypted password are set only when conEfirma is true, and the
        // password decrypts to clave- plus the RFC.
        Empresa Nueva(string rfc, bool conEfirma = true) => new()
        {
            Rfc = rfc, RazonSocial = rfc, CertificadoCer = conEfirma ? [1] : null, LlavePrivadaKey = conEfirma ? [2] : null,
            PasswordLlaveCifrada = conEfirma ? "cifrado:clave-" + rfc : null,
        };
        db.Empresas.AddRange(Nueva("SIN010101AAA", conEfirma: false), Nueva("UNO010101AAA"), Nueva("DOS010101AAA"),
            Nueva("TRE010101AAA"), Nueva("CUA010101AAA"));
        db.SaveChanges();

        // Only UNO gets a constancia. DOS and TRE fail at login, which makes two login errors.
        var portal = new PortalFalso("UNO010101AAA");
        var reloj = TimeProvider.System;
        // A zero pause between companies, together with SinEspera, keeps the run instant.
        var intentos = new ServicioIntentosPortalSat(db, new ColaFalsa(), reloj, new SinEspera(),
            Options.Create(new OpcionesIntentosPortalSat { PausaEntreEmpresasSegundos = 0 }), new ProtectorFalso());
        var job = new ConstanciaFiscalJob(new ServicioConstancias(db, portal, intentos, new ServicioObligaciones(db, reloj)), intentos);

        await job.EjecutarAsync(default);

        // SIN has no e.firma and is never asked. CUA is never reached because the run stops after
        // TRE's login error.
        Assert.Equal([("UNO010101AAA", "clave-UNO010101AAA"), ("DOS010101AAA", "clave-DOS010101AAA"), ("TRE010101AAA", "clave-TRE010101AAA")], portal.Pedidos);
        using var lectura = baseDePrueba.Crear();
        var hechos = await lectura.IntentosPortalSat.Include(i => i.Empresa).OrderBy(i => i.Id).ToListAsync();
        Assert.Equal(["UNO010101AAA", "DOS010101AAA", "TRE010101AAA"], hechos.Select(i => i.Empresa.Rfc));
        Assert.All(hechos, i => Assert.Equal(OrigenLote.Automatico, i.Origen));
        Assert.Equal([EstadoIntentoPortalSat.Exitoso, EstadoIntentoPortalSat.Fallido, EstadoIntentoPortalSat.Fallido], hechos.Select(i => i.Estado));
        // The failure step that the portal reports is stored on the attempt.
        Assert.Equal(2, hechos[1].PasoFallido);
        var constancia = await lectura.ConstanciasFiscales.SingleAsync();
        // The successful attempt is linked to the one saved constancia.
        Assert.Equal(hechos[0].ConstanciaFiscalId, constancia.Id);
        // The cut is also written to the log with the service's fixed message.
        Assert.True(await lectura.Logs.AnyAsync(l => l.Mensaje == ServicioIntentosPortalSat.MensajeCorteAutomatico));

        // La siguiente corrida no repite la que ya tiene constancia del mes.
        portal.Pedidos.Clear();
        await job.EjecutarAsync(default);
        Assert.DoesNotContain(portal.Pedidos, p => p.Rfc == "UNO010101AAA");
    }

    [Fact]
    public async Task UnIntentoSolicitadoSeEncolaYSeCorreConElDocumentoDeSuTipo()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "UNO010101AAA", RazonSocial = "Uno", CertificadoCer = [1], LlavePrivadaKey = [2], PasswordLlaveCifrada = "cifrado:x" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        var cola = new ColaFalsa();
        var reloj = TimeProvider.System;
        var intentos = new ServicioIntentosPortalSat(db, cola, reloj, new SinEspera(),
            Options.Create(new OpcionesIntentosPortalSat { PausaEntreEmpresasSegundos = 0 }), new ProtectorFalso());
        var constancias = new ServicioConstancias(db, new PortalFalso("UNO010101AAA"), intentos, new ServicioObligaciones(db, reloj));
        // The job receives the list of document services. Only constancias is registered, so other
        // document types have no handler.
        var job = new IntentoPortalSatJob(db, [constancias], intentos);

        // A manual request creates an attempt and enqueues IntentoPortalSatJob with the attempt id
        // as its first argument.
        var solicitud = await intentos.SolicitarAsync(empresa.Id, TipoDocumentoPortalSat.Constancia, default);
        Assert.True(solicitud.Encolado);
        var encolado = Assert.Single(cola.Trabajos);
        Assert.Equal((typeof(IntentoPortalSatJob), solicitud.IntentoId), (encolado.Type, (int?)encolado.Args[0]));
        // A second request for the same company and type, made while the first is pending, is not
        // enqueued.
        Assert.False((await intentos.SolicitarAsync(empresa.Id, TipoDocumentoPortalSat.Constancia, default)).Encolado);

        await job.EjecutarAsync(solicitud.IntentoId!.Value, default);
        // An unknown attempt id is accepted without throwing and leaves no record.
        await job.EjecutarAsync(999, default);

        // Un tipo sin documento registrado queda fallido.
        var opinion = await intentos.SolicitarAsync(empresa.Id, TipoDocumentoPortalSat.Opinion, default);
        await job.EjecutarAsync(opinion.IntentoId!.Value, default);

        using var lectura = baseDePrueba.Crear();
        var hechos = await lectura.IntentosPortalSat.OrderBy(i => i.Id).ToListAsync();
        // Only two attempts exist, because neither the repeated request nor the unknown id added
        // one.
        Assert.Equal([EstadoIntentoPortalSat.Exitoso, EstadoIntentoPortalSat.Fallido], hechos.Select(i => i.Estado));
        // Requested attempts are marked Manual, unlike the Automatico ones from the scheduled job.
        Assert.Equal(OrigenLote.Manual, hechos[0].Origen);
        Assert.Contains("No hay descarga registrada", hechos[1].Mensaje);
    }

    [Fact]
    public async Task ElBuzonNoVuelveARevisarHoyLaEmpresaConUnIntentoTerminado()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "UNO010101AAA", RazonSocial = "Uno", CertificadoCer = [1], LlavePrivadaKey = [2], PasswordLlaveCifrada = "cifrado:x" };
        // The company is added through the attempt's navigation property. Its finished mailbox
        // attempt, created now, counts as today's.
        db.IntentosPortalSat.Add(new IntentoPortalSat
        {
            Empresa = empresa, TipoDocumento = TipoDocumentoPortalSat.BuzonTributario, Estado = EstadoIntentoPortalSat.Exitoso, CreadoUtc = DateTime.UtcNow,
        });
        db.SaveChanges();
        var intentos = new ServicioIntentosPortalSat(db, new ColaFalsa(), TimeProvider.System, new SinEspera(),
            Options.Create(new OpcionesIntentosPortalSat()), new ProtectorFalso());

        // The portal client is not supplied; only the choice of companies to check is exercised.
        Assert.Empty(await new ServicioBuzonTributario(db, null!, intentos).EmpresasPorRevisarAsync(default));
    }

    [Fact]
    public async Task ElAcuseQueLlegaConImporteDejaPorPagarLaDeclaracionGuardada()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "UNO010101AAA", RazonSocial = "Uno", CertificadoCer = [1], LlavePrivadaKey = [2], PasswordLlaveCifrada = "cifrado:x" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // The saved declaration starts with payment state NoAplica and shares its operation number
        // and capture line with the portal row.
        db.DeclaracionesSat.Add(new DeclaracionSat
        {
            EmpresaId = empresa.Id, Familia = FamiliaDeclaracion.Mensual, NumeroOperacion = "123", Ejercicio = 2025, Periodo = 3,
            LineaCaptura = "0425ABC", EstadoPago = EstadoPagoDeclaracion.NoAplica,
        });
        db.SaveChanges();
        // The portal row carries the same operation number and capture line as the saved
        // declaration.
        var fila = new FilaConsultaDeclaracion("123", "Normal", null, "0425ABC", new DateTime(2025, 4, 17), "Mensual", "Marzo");
        // The acuse text states an amount to pay of 1,500, which the service has to read.
        var acuse = PdfDePrueba.Renglones("Importe total a pagar: $1,500");
        // The portal answers period 3 with that row and acuse.
        var portal = new PortalFalso { Declaraciones = new([new DeclaracionLeida(3, fila, false, null, acuse, null)], [3], null, null) };
        var intentos = new ServicioIntentosPortalSat(db, new ColaFalsa(), TimeProvider.System, new SinEspera(),
            Options.Create(new OpcionesIntentosPortalSat { PausaEntreEmpresasSegundos = 0 }), new ProtectorFalso());
        // The trailing arguments 2025, 3, 3 place the request on the year and period of the saved
        // declaration.
        var solicitud = await intentos.SolicitarAsync(empresa.Id, TipoDocumentoPortalSat.DeclaracionMensual, default, 2025, 3, 3);

        await new ServicioDeclaracionesPortal(db, portal, intentos).EjecutarIntentoAsync(solicitud.IntentoId!.Value, default);

        using var lectura = baseDePrueba.Crear();
        var guardada = await lectura.DeclaracionesSat.SingleAsync();
        // The amount read from the acuse becomes the charge, and the payment state moves from
        // NoAplica to NoPagado.
        Assert.Equal((1500m, EstadoPagoDeclaracion.NoPagado), (guardada.ImporteACargo, guardada.EstadoPago));
    }
}
