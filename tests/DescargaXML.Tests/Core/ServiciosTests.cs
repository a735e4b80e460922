/*
 * Integration tests for the core services. Each test builds a fresh BaseDePrueba, seeds companies,
 * CFDIs and lotes through one context, and runs a service. Most tests then check the outcome
 * through a second context, so the values come from the database and not from tracked entities.
 * Fakes for the SAT client, the file store, the secret protector, the pending notifier and the ADD
 * directory are nested here and passed in through constructors. Their recorded calls, such as
 * folios requested or notices sent, are asserted next to the database state. Several tests pin
 * rules on case, spacing and duplicates in RFCs, UUIDs and GUIDs.
 */
using System.IO.Compression;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class ServiciosTests
{
    [Fact]
    public async Task LaMetadataCancelaLoConocidoSinDescancelarYCuentaCadaCaso()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // Seeds UUIDs in upper case that end in the number padded to twelve digits. The metadata
        // rows below use lower case, so a match proves that UUID comparison ignores case.
        CfdiDescargado Cfdi(int n, bool cancelado = false, DateTime? fecha = null) => new()
        {
            EmpresaId = empresa.Id, Uuid = $"DDDDDDDD-0000-0000-0000-{n:D12}", TipoComprobante = "I",
            RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA", EsCancelado = cancelado, FechaCancelacionSat = fecha,
        };
        // Seeded state: 1 and 4 are vigente, 2 is cancelled without a SAT date, and 3 is cancelled
        // with 5 January 2025.
        db.Cfdis.AddRange(Cfdi(1), Cfdi(2, cancelado: true), Cfdi(3, cancelado: true, fecha: new(2025, 1, 5)), Cfdi(4));
        db.SaveChanges();

        // Rows default to a lower-case emisor equal to the company RFC, so the emisor must match
        // regardless of case for a row to count as the company's.
        RegistroMetadata Renglon(int n, EstadoComprobante estatus, DateTime? cancelacion = null, string emisor = "emp010101aaa", string receptor = "CLI010101AAA")
            => new($"dddddddd-0000-0000-0000-{n:D12}", emisor, receptor, new(2025, 1, 1), 100m, estatus, cancelacion);
        // Trace: 1 appears twice as cancelled (1 Feb, then 3 Feb). 2 says vigente although it is
        // stored as cancelled. 3 is cancelled again with a later date. 9 is unknown. 4 appears
        // once with neither RFC being the company's and once with an emisor that is not an RFC.
        var registros = new[]
        {
            Renglon(1, EstadoComprobante.Cancelado, new(2025, 2, 1)),
            Renglon(1, EstadoComprobante.Cancelado, new(2025, 2, 3)),
            Renglon(2, EstadoComprobante.Vigente),
            Renglon(3, EstadoComprobante.Cancelado, new(2025, 3, 1)),
            Renglon(9, EstadoComprobante.Cancelado, new(2025, 2, 1)),
            Renglon(4, EstadoComprobante.Cancelado, new(2025, 2, 1), emisor: "OTR010101AAA", receptor: "XYZ010101AAA"),
            Renglon(4, EstadoComprobante.Cancelado, new(2025, 2, 1), emisor: "NO-ES-RFC", receptor: "EMP010101AAA"),
        };

        // TimeProvider.System supplies the detection timestamp that is checked below.
        var resumen = await new AplicadorMetadataCancelaciones(db, TimeProvider.System).AplicarAsync(empresa, registros, new OrigenMetadata("Metadata"), default);

        // Seven rows are read, and each of the other six positions holds a count of one.
        Assert.Equal(new ResumenMetadata(7, 1, 1, 1, 1, 1, 1), resumen);
        // The summary decides which pending sources need recomputing; with these counts, four
        // flags are set.
        Assert.Equal(FuentePendientes.CancelacionesTardias | FuentePendientes.Anticipos | FuentePendientes.IngresosDeclarados | FuentePendientes.Ieps,
            AplicadorMetadataCancelaciones.FuentesAReevaluar(resumen));
        // A new context reads the committed values rather than the entities tracked by db.
        using var lectura = baseDePrueba.Crear();
        var cfdis = await lectura.Cfdis.OrderBy(c => c.Id).ToListAsync();
        // Only 1 changes. 2 stays cancelled despite the vigente row, and 4 stays vigente because
        // neither of its rows is accepted as the company's.
        Assert.Equal([true, true, true, false], cfdis.Select(c => c.EsCancelado));
        Assert.NotNull(cfdis[0].FechaDeteccionCancelacionUtc);
        // With two cancellation rows for the same UUID, the 3 February date is the one kept.
        Assert.Equal(new DateTime(2025, 2, 3), cfdis[0].FechaCancelacionSat);
        // An existing SAT cancellation date is not overwritten by the later date from metadata.
        Assert.Equal(new DateTime(2025, 1, 5), cfdis[2].FechaCancelacionSat);
    }

    [Fact]
    public async Task LaMetadataSinEncabezadoSeLeeDesdeSuPrimeraFilaYUnUuidRepetidoSeRegistraUnaVez()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        var lote = new LoteDescarga { EmpresaId = empresa.Id };
        db.Lotes.Add(lote);
        db.SaveChanges();
        const string uuid = "EEEEEEEE-0000-0000-0000-000000000001";
        // A tilde-separated metadata row with no header line, which the reader must take as data
        // from the first line.
        const string fila = uuid + "~PRO010101AAA~Proveedor~EMP010101AAA~Empresa~PAC010101AAA~2025-01-01T10:00:00~2025-01-01T10:01:00~100.00~I~1~";

        // Both identical lines are kept as records and none is skipped, so the duplicate reaches
        // the processor.
        var lectura = LectorPaqueteMetadata.Leer(fila + "\n" + fila + "\n");
        Assert.Equal((2, 0), (lectura.Registros.Count, lectura.FilasOmitidas));

        // The UUID is reported missing once and only one CFDI row is inserted, so a repeated UUID
        // within a batch is collapsed.
        var resultado = await new ProcesadorMetadata(db).ProcesarAsync(empresa.Id, lote.Id, lectura.Registros, default);
        Assert.Equal([uuid], resultado.UuidsFaltantes);
        Assert.Equal(1, await baseDePrueba.Crear().Cfdis.CountAsync());
    }

    private sealed class AvisoFalso : DescargaXML.Core.Pendientes.IAvisoPendientes
    {
        /// <summary>
        /// Holds one entry per Reevaluar call. The ids are copied to an array so the assertions see
        /// the values as they were passed.
        /// </summary>
        public readonly List<(int[] Empresas, FuentePendientes Fuentes)> Avisos = [];
        public void Reevaluar(IEnumerable<int> empresaIds, FuentePendientes fuentes) => Avisos.Add((empresaIds.ToArray(), fuentes));
    }

    [Fact]
    public async Task ElReprocesoV18RelleeLosXmlGuardadosYAnotaLosQueNoSePuedenLeer()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        CfdiDescargado Cfdi(string uuid, string ruta, EstadoCfdi estado = EstadoCfdi.Descargado) => new()
        {
            EmpresaId = empresa.Id, Uuid = uuid, TipoComprobante = "I", RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA",
            RutaArchivo = ruta, Estado = estado,
        };
        const string bueno = "AB12CD34-0000-4000-8000-000000000001";
        // Three CFDIs: the first has a valid XML, the second has bytes that are not XML, and the
        // third is valid but in state Conocido.
        db.Cfdis.AddRange(Cfdi(bueno, "x/1.xml"), Cfdi("AB12CD34-0000-4000-8000-000000000002", "x/2.xml"),
            Cfdi("AB12CD34-0000-4000-8000-000000000003", "x/3.xml", EstadoCfdi.Conocido));
        db.SaveChanges();
        // A unique temporary root lets the disk store write real files. It is removed in finally
        // even when an assertion fails.
        var raiz = Directory.CreateTempSubdirectory("reproceso-").FullName;
        try
        {
            var almacen = new AlmacenArchivosDisco(raiz);
            await almacen.GuardarAsync("x/1.xml", CfdiDePrueba.Xml(bueno), default);
            await almacen.GuardarAsync("x/2.xml", "esto no es xml"u8.ToArray(), default);
            await almacen.GuardarAsync("x/3.xml", CfdiDePrueba.Xml("AB12CD34-0000-4000-8000-000000000003"), default);
            var aviso = new AvisoFalso();

            // The job gets its own context, and the results are read back through another.
            await new ReprocesoFiscalV18Job(baseDePrueba.Crear(), almacen, aviso).EjecutarAsync(default);

            using var lectura = baseDePrueba.Crear();
            var cfdis = await lectura.Cfdis.Include(c => c.Conceptos).Include(c => c.Impuestos).OrderBy(c => c.Id).ToListAsync();
            // Only the Descargado CFDI with readable XML is marked. The Conocido one is not reread
            // even though its XML on disk is valid, and the unreadable one stays false.
            Assert.Equal([true, false, false], cfdis.Select(c => c.LecturaFiscalV18));
            // The fiscal fields, concepts and taxes come from rereading the stored CfdiDePrueba
            // XML.
            Assert.Equal((1000m, (decimal?)160m, "A", "15"), (cfdis[0].Subtotal, cfdis[0].ImpuestosTrasladados, cfdis[0].Serie, cfdis[0].Folio));
            Assert.Equal("Computadora portatil", Assert.Single(cfdis[0].Conceptos).Descripcion);
            Assert.Contains(cfdis[0].Impuestos, i => i.Impuesto == "002" && i.ImporteMxn == 160m);
            // One log is written for the whole run and marked unsuccessful because one file
            // failed. Its message gives the counts, then each failing UUID followed by a colon.
            var log = await lectura.Logs.SingleAsync();
            Assert.Equal((TipoEvento.Reproceso, false), (log.Tipo, log.Exito));
            Assert.StartsWith("Reproceso fiscal V18: 1 CFDI releídos; no se pudo releer el XML de 1. AB12CD34-0000-4000-8000-000000000002:", log.Mensaje);
            // A single notice is sent for the company, asking to re-evaluate only the Ieps source.
            var (empresas, fuentes) = Assert.Single(aviso.Avisos);
            Assert.Equal([empresa.Id], empresas);
            Assert.Equal(FuentePendientes.Ieps, fuentes);
        }
        finally
        {
            Directory.Delete(raiz, true);
        }
    }

    [Fact]
    public async Task ElPrimerUsuarioSoloSeSiembraConLaTablaVacia()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();

        // A blank password is rejected, and no user is written for that call.
        await Assert.ThrowsAsync<ArgumentException>(() => SeedUsuarios.EjecutarAsync(db, "admin", " "));
        await SeedUsuarios.EjecutarAsync(db, "admin", "Secreta-1");
        // A user already exists, so this call adds nothing: seeding happens only on an empty
        // table.
        await SeedUsuarios.EjecutarAsync(db, "otro", "Otra-2");

        var usuario = Assert.Single(await db.Usuarios.ToListAsync());
        Assert.Equal(("admin", true, true), (usuario.NombreUsuario, usuario.Activo, usuario.Protegido));
        // The password is stored hashed. Any result other than Failed, including a rehash request,
        // counts as a match.
        Assert.NotEqual(PasswordVerificationResult.Failed,
            new PasswordHasher<Usuario>().VerifyHashedPassword(usuario, usuario.PasswordHash, "Secreta-1"));
    }

    [Fact]
    public async Task LaEliminacionDeEmpresaSeBloqueaConTrabajoEnCursoYReactivaSiNoSeHace()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // An in-progress lote created one hour ago blocks deletion.
        var lote = new LoteDescarga { EmpresaId = empresa.Id, Estado = EstadoLote.EnProceso, CreadoUtc = DateTime.UtcNow.AddHours(-1) };
        db.Lotes.Add(lote);
        db.SaveChanges();
        var cola = new ColaFalsa();
        var servicio = new ServicioEliminacionEmpresa(db, cola);

        // The confirming RFC must be the company's; a different one is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.SolicitarAsync(empresa.Id, "OTR010101AAA", 1));
        // The RFC is accepted despite lower case and surrounding spaces, so this failure comes
        // from the in-progress download.
        Assert.Contains("descarga del SAT en curso", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => servicio.SolicitarAsync(empresa.Id, " emp010101aaa ", 1))).Message);

        // Un lote de hace más de 6 horas se da por abandonado.
        lote.CreadoUtc = DateTime.UtcNow.AddHours(-7);
        db.SaveChanges();
        // Inner spaces in the confirming RFC are ignored as well.
        var solicitud = await servicio.SolicitarAsync(empresa.Id, "emp 010101 aaa", 1);
        Assert.Equal(EstadoEliminacionEmpresa.Pendiente, solicitud.Estado);
        // Requesting deletion deactivates the company at once and queues exactly one job, whose
        // method is EjecutarAsync.
        Assert.False(db.Empresas.AsNoTracking().Single().Activa);
        Assert.Equal("EjecutarAsync", Assert.Single(cola.Trabajos).Method.Name);
        // A second request is refused while one is pending.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.SolicitarAsync(empresa.Id, "EMP010101AAA", 1));

        // Closing the request as Rechazada reactivates the company.
        await servicio.CerrarAsync(solicitud, EstadoEliminacionEmpresa.Rechazada, "No", default);
        Assert.True(db.Empresas.AsNoTracking().Single().Activa);

        // When queueing fails, the request throws, the company ends up active, and the newest
        // request is left Fallida.
        cola.Falla = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.SolicitarAsync(empresa.Id, "EMP010101AAA", 1));
        Assert.True(db.Empresas.AsNoTracking().Single().Activa);
        Assert.Equal(EstadoEliminacionEmpresa.Fallida, db.SolicitudesEliminacionEmpresa.AsNoTracking().OrderBy(s => s.Id).Last().Estado);
    }

    /// <summary>El servicio de descarga masiva del SAT: acepta cada solicitud por folio y la anota.</summary>
    private sealed class SatFalso : ISatDescargaMasivaClient
    {
        public readonly List<string> Folios = [];

        public Task<ResultadoSolicitud> SolicitarDescargaFolioAsync(CredencialesEfirma credenciales, string rfc, string uuid, CancellationToken ct)
        {
            Folios.Add(uuid);
            // Each accepted request gets the id SOL-n, where n is the number of folios recorded so
            // far: SOL-1, SOL-2 and so on.
            return Task.FromResult(new ResultadoSolicitud(true, "SOL-" + Folios.Count, "Aceptada", false));
        }

        /// <summary>
        /// Only folio requests and package download are used here; the range request and
        /// verification throw.
        /// </summary>
        public Task<ResultadoSolicitud> SolicitarDescargaAsync(CredencialesEfirma credenciales, string rfc, DateTime desde, DateTime hasta,
            TipoSolicitud tipo, CancellationToken ct, EstadoComprobante? estadoComprobante = null, ModalidadSolicitud modalidad = ModalidadSolicitud.Cfdi)
            => throw new NotSupportedException();
        public Task<ResultadoVerificacion> VerificarSolicitudAsync(CredencialesEfirma credenciales, string rfc, string idSolicitud, CancellationToken ct)
            => throw new NotSupportedException();
        /// <summary>
        /// The bytes returned for any package id.
        /// </summary>
        public byte[] Paquete = [];
        public Task<byte[]> DescargarPaqueteAsync(CredencialesEfirma credenciales, string rfc, string idPaquete, CancellationToken ct)
            => Task.FromResult(Paquete);
    }

    /// <summary>Un almacén en el que, al guardar un XML, corre a la vez otra descarga.</summary>
    private sealed class AlmacenConOtraDescarga(Action otraDescarga) : IAlmacenArchivos
    {
        public Task<byte[]> LeerAsync(string rutaRelativa, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> GuardarAsync(string rutaRelativa, byte[] contenido, CancellationToken ct)
        {
            // Runs the concurrent action before reporting the save, so another writer inserts the
            // same CFDI before the caller commits its own row.
            otraDescarga();
            return Task.FromResult(rutaRelativa);
        }
    }

    private sealed class ProtectorFalso : DescargaXML.Core.Security.ISecretProtector
    {
        /// <summary>
        /// Identity protection: stored secrets equal their plain text, which lets tests compare
        /// them directly.
        /// </summary>
        public string Protect(string plaintext) => plaintext;
        public string Unprotect(string token) => token;
    }

    [Fact]
    public async Task ElSiguientePasoPorFolioPideLosConocidosSinLoteAbiertoDelMasViejoAlMasNuevo()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        // Only this company has e-firma material; vacia has none.
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa", CertificadoCer = [1], LlavePrivadaKey = [2], PasswordLlaveCifrada = "x" };
        var vacia = new Empresa { Rfc = "VAC010101AAA", RazonSocial = "Vacía" };
        db.Empresas.AddRange(empresa, vacia);
        db.SaveChanges();
        CfdiDescargado Cfdi(int n, int dia, bool recibido = true, EstadoCfdi estado = EstadoCfdi.Conocido, bool cancelado = false) => new()
        {
            EmpresaId = empresa.Id, Uuid = $"99999999-0000-0000-0000-{n:D12}", TipoComprobante = "I", Fecha = new(2025, 3, dia),
            RfcEmisor = recibido ? "PRO010101AAA" : empresa.Rfc, RfcReceptor = recibido ? empresa.Rfc : "CLI010101AAA",
            Estado = estado, EsCancelado = cancelado,
        };
        // Received candidates by date are 2 (1 Mar), 3 (5 Mar) and 1 (10 Mar). 4 is emitted, 5 is
        // already downloaded, 6 is cancelled and 7 has an open folio lote, so none of those is
        // requested as received.
        db.Cfdis.AddRange(Cfdi(1, 10), Cfdi(2, 1), Cfdi(3, 5), Cfdi(4, 3, recibido: false), Cfdi(5, 4, estado: EstadoCfdi.Descargado),
            Cfdi(6, 6, cancelado: true), Cfdi(7, 7));
        // El 7 ya tiene su lote por folio en curso.
        db.Lotes.Add(new LoteDescarga { EmpresaId = empresa.Id, Modalidad = ModalidadSolicitud.Folio, UuidFolio = "99999999-0000-0000-0000-000000000007", Estado = EstadoLote.Solicitado });
        db.SaveChanges();
        var sat = new SatFalso();
        // The chainer requests downloads through SolicitanteDescarga, which reaches the SAT fake.
        var encadenador = new EncadenadorMetadata(db, new SolicitanteDescarga(db, sat, new ProtectorFalso()));

        var recibidas = await encadenador.SolicitarSiguienteParaEmpresaAsync(empresa.Id, TipoSolicitud.Recibidas, default);

        // 4 and 3 line up with four known, received, vigente CFDIs (1, 2, 3 and 7), of which three
        // get a new request.
        Assert.Equal(new ResultadoFolioPorVentana(4, 3), recibidas);
        // Requests go from the oldest CFDI date to the newest, not in insert order.
        Assert.Equal(["99999999-0000-0000-0000-000000000002", "99999999-0000-0000-0000-000000000003", "99999999-0000-0000-0000-000000000001"], sat.Folios);
        // The IdSolicitudSat filter leaves out the seeded lote for 7, which has no SAT id.
        var lotes = await baseDePrueba.Crear().Lotes.Where(l => l.Estado == EstadoLote.Solicitado && l.IdSolicitudSat != null).OrderBy(l => l.Id).ToListAsync();
        Assert.All(lotes, l => Assert.Equal((ModalidadSolicitud.Folio, TipoSolicitud.Recibidas, OrigenLote.Automatico), (l.Modalidad, l.Tipo, l.Origen)));
        // Each folio lote starts on the date of its CFDI.
        Assert.Equal([new DateTime(2025, 3, 1), new DateTime(2025, 3, 5), new DateTime(2025, 3, 10)], lotes.Select(l => l.FechaInicio));

        // For emitted CFDIs only 4 qualifies, and the company without CFDIs yields zeros.
        Assert.Equal(new ResultadoFolioPorVentana(1, 1), await encadenador.SolicitarSiguienteParaEmpresaAsync(empresa.Id, TipoSolicitud.Emitidas, default));
        Assert.Equal(new ResultadoFolioPorVentana(0, 0), await encadenador.SolicitarSiguienteParaEmpresaAsync(vacia.Id, TipoSolicitud.Recibidas, default));
    }

    /// <summary>El directorio de empresas del ADD (DALRIREN).</summary>
    private sealed class DirectorioAddFalso(params EmpresaDalriren[] empresas) : ILectorEmpresasDalriren
    {
        public Task<IReadOnlyList<EmpresaDalriren>> ListarAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<EmpresaDalriren>>(empresas);
        public Task<EmpresaDalriren?> BuscarAsync(string guidEmpresa, CancellationToken ct)
            => Task.FromResult(empresas.FirstOrDefault(e => string.Equals(e.Guid, guidEmpresa, StringComparison.OrdinalIgnoreCase)));
    }

    [Fact]
    public async Task EditarLaEmpresaLaVinculaAlAddSoloConUnGuidNuevoDeSuMismoRfc()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        const string guid = "6f0c2c3e-5a55-4d39-9a3b-0d1d2b3c4e5f";
        // The directory lists this GUID with the RFC in lower case and containing a space. Linking
        // still succeeds, so RFCs are compared after normalizing.
        var directorio = new DirectorioAddFalso(new(guid, "Empresa", "emp 010101aaa"), new("11111111-2222-3333-4444-555555555555", "Otra", "OTR010101AAA"));
        var servicio = new ServicioEmpresas(db, new ProtectorFalso(), lectorDalriren: directorio);
        // Every save passes a padded, lower-case RFC and the document type " CFDI ". An empty
        // razón social keeps the stored one.
        DatosEmpresa Datos(string? guidAdd, string razon = "") => new(empresa.Id, " emp010101aaa ", razon, guidAdd, " CFDI ", true, null, null, null);

        // A padded GUID is trimmed and the link is reported as new.
        Assert.Equal(new ResultadoGuardarEmpresa(empresa.Id, true), await servicio.GuardarAsync(Datos(" " + guid + " "), default));
        // The document type is stored trimmed as CFDI.
        Assert.Equal((guid, "CFDI", "Empresa"), (empresa.GuidEmpresaDalriren, empresa.TipoDocumentoDalriren, empresa.RazonSocial));
        // Saving the same GUID again in upper case is not a new link and returns false, while the
        // other fields still update.
        Assert.False((await servicio.GuardarAsync(Datos(guid.ToUpperInvariant(), "Nueva razón"), default)).VinculadaAlAdd);
        Assert.Equal("Nueva razón", empresa.RazonSocial);

        // A GUID belonging to another RFC is refused, and the message names that RFC.
        Assert.Contains("es del RFC OTR010101AAA", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => servicio.GuardarAsync(Datos("11111111-2222-3333-4444-555555555555"), default))).Message);
        // A GUID the directory does not know is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarAsync(Datos("99999999-2222-3333-4444-555555555555"), default));
        // Without a directory reader, no GUID can be linked.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ServicioEmpresas(db, new ProtectorFalso()).GuardarAsync(Datos(guid), default));

        // A blank GUID unlinks the company and stores an empty string.
        Assert.False((await servicio.GuardarAsync(Datos(" "), default)).VinculadaAlAdd);
        Assert.Equal("", (await baseDePrueba.Crear().Empresas.SingleAsync()).GuidEmpresaDalriren);
    }

    [Fact]
    public async Task EditarSinCambiosGuardaYUnaContrasenaSolaSeRevisaContraLaLlaveGuardada()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        // Real e-firma material, so the password can be checked against a real key.
        var efirma = Externos.SatTests.Efirma();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa", CertificadoCer = efirma.Cer, LlavePrivadaKey = efirma.Key, PasswordLlaveCifrada = efirma.Password };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        var servicio = new ServicioEmpresas(db, new ProtectorFalso());
        // The same data as stored, with only the password varying.
        DatosEmpresa Datos(string? password) => new(empresa.Id, "EMP010101AAA", "", null, null, true, null, null, password);

        // Saving with no changes and no password still succeeds and returns the id.
        Assert.Equal(empresa.Id, (await servicio.GuardarAsync(Datos(null), default)).Id);
        // A password given alone is checked against the stored key and rejected with this message.
        Assert.Equal("La contraseña de la llave privada es incorrecta.",
            (await Assert.ThrowsAsync<ArgumentException>(() => servicio.GuardarAsync(Datos("mala"), default))).Message);
        // The stored password is unchanged after the rejected save.
        Assert.Equal(efirma.Password, (await baseDePrueba.Crear().Empresas.SingleAsync()).PasswordLlaveCifrada);
    }

    [Fact]
    public async Task SiElGuardadoDeLosCfdiFallaElLoteQuedaEnError()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa", CertificadoCer = [1], LlavePrivadaKey = [2], PasswordLlaveCifrada = "x" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // A ready lote with one package id, which the SAT fake answers with the zip below.
        var lote = new LoteDescarga { EmpresaId = empresa.Id, Estado = EstadoLote.Listo, IdsPaquetesSat = "P1" };
        db.Lotes.Add(lote);
        db.SaveChanges();
        const string uuid = "AB12CD34-0000-4000-8000-0000000000AA";
        using var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable for ToArray after the archive is disposed,
        // and disposing the archive writes its central directory.
        using (var archivo = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entrada = archivo.CreateEntry(uuid + ".xml").Open())
            entrada.Write(CfdiDePrueba.Xml(uuid));
        // Otra descarga guarda el mismo CFDI mientras esta escribe el XML, así que el guardado final choca.
        var almacen = new AlmacenConOtraDescarga(() =>
        {
            using var otra = baseDePrueba.Crear();
            otra.Cfdis.Add(new CfdiDescargado { EmpresaId = empresa.Id, Uuid = uuid, TipoComprobante = "I", RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA", Estado = EstadoCfdi.Descargado });
            otra.SaveChanges();
        });

        // The insert conflict reaches the caller as a DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => new DescargadorPaquete(baseDePrueba.Crear(), new SatFalso { Paquete = zip.ToArray() }, almacen, new ProtectorFalso()).DescargarAsync(lote.Id, default));

        // Even so, the lote is marked Error, as read back from a fresh context.
        Assert.Equal(EstadoLote.Error, (await baseDePrueba.Crear().Lotes.SingleAsync()).Estado);
    }

    [Fact]
    public void LaVentanaPartidaConservaElDiaDeEnMedio()
    {
        // 3000 dates fall on the first two days of a three-day range.
        var fechas = Enumerable.Repeat(new DateTime(2025, 3, 1, 10, 0, 0), 1500)
            .Concat(Enumerable.Repeat(new DateTime(2025, 3, 2, 10, 0, 0), 1500)).ToList();

        // The range runs to the last second of 3 March.
        var ventanas = ParticionadorVentana.Particionar(new(2025, 3, 1), new(2025, 3, 3, 23, 59, 59), fechas);

        VentanaFecha Dia(int dia) => new(new(2025, 3, dia), new(2025, 3, dia, 23, 59, 59));
        // The split yields one window per day, each ending at 23:59:59. The middle day is not
        // lost, and day 3 remains although it holds no dates.
        Assert.Equal([Dia(1), Dia(2), Dia(3)], ventanas);
    }
}
