/*
 * Tests recurring dispatch rules. DespachoRecurrentesJob, with ServicioRecurrentes and a fixed
 * clock, turns active rules of active companies into open pending items when their due day falls
 * inside the anticipation window. A failure for one company is logged without stopping the others,
 * and a period already created is not created again. The second test checks rule validation and
 * the stored description of a bimonthly rule.
 */
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class DespachoTests
{
    /// <summary>
    /// TimeProvider that always returns the given instant, so due-date windows do not depend on
    /// when the tests run.
    /// </summary>
    private sealed class RelojFijo(DateTimeOffset ahora) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => ahora;
    }

    [Fact]
    public async Task LosRecurrentesCreanSusPendientesPorEmpresaYElErrorDeUnaNoDetieneALasDemas()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        // La empresa que falla apunta a un responsable que no existe: su pendiente no se puede guardar.
        db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = OFF");
        var falla = new Empresa { Rfc = "FAL010101AAA", RazonSocial = "Falla", ResponsableId = 999 };
        db.Empresas.Add(falla);
        db.SaveChanges();
        // With keys back on, saving this company's pending item later fails, which is the
        // per-company error the test needs.
        db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = ON");
        var buena = new Empresa { Rfc = "BUE010101AAA", RazonSocial = "Buena" };
        var inactiva = new Empresa { Rfc = "INA010101AAA", RazonSocial = "Inactiva", Activa = false };
        db.Empresas.AddRange(buena, inactiva);
        db.SaveChanges();
        RecurrenteDespacho Mensual(Empresa e, int dia, bool activo = true) => new()
        {
            EmpresaId = e.Id, Titulo = "Nómina " + e.RazonSocial, Frecuencia = FrecuenciaRecurrente.Mensual, Dia = dia,
            DiasAnticipacion = 7, Activo = activo,
        };
        // Five rules: the failing company on day 15, the good company on days 15 and 28, an
        // inactive rule on day 16, and an inactive company on day 15. Only the good company's
        // day-15 rule is expected to produce a pending item.
        db.RecurrentesDespacho.AddRange(Mensual(falla, 15), Mensual(buena, 15), Mensual(buena, 28), Mensual(buena, 16, activo: false), Mensual(inactiva, 15));
        db.SaveChanges();

        // 10 de junio de 2025 a mediodía en México: vence el 15 dentro de la semana; el 28 no.
        var reloj = new RelojFijo(new DateTimeOffset(2025, 6, 10, 18, 0, 0, TimeSpan.Zero));
        using var jobDb = baseDePrueba.Crear();
        // The job gets its own context, separate from the setup one, and shares the clock with the
        // service.
        var job = new DespachoRecurrentesJob(jobDb, new ServicioRecurrentes(jobDb, reloj), reloj);

        // The result is the number of pending items created.
        Assert.Equal(1, await job.EjecutarAsync(default));

        using var lectura = baseDePrueba.Crear();
        var pendiente = await lectura.Pendientes.Include(p => p.Actividades).SingleAsync();
        // The new item is Manual, due on day 15, open, and comes with one activity.
        Assert.Equal((buena.Id, TipoPendiente.Manual, new DateOnly(2025, 6, 15), EstadoPendiente.Abierto),
            (pendiente.EmpresaId, pendiente.Tipo, pendiente.Vencimiento!.Value, pendiente.Estado));
        Assert.Single(pendiente.Actividades);
        // The failing company leaves exactly one unsuccessful Pendientes log entry tagged with its
        // id.
        var log = await lectura.Logs.SingleAsync();
        Assert.Equal((falla.Id, TipoEvento.Pendientes, false), (log.EmpresaId!.Value, log.Tipo, log.Exito));
        Assert.StartsWith("Recurrentes de despacho. ", log.Mensaje);

        // Una segunda corrida no duplica el periodo.
        Assert.Equal(0, await job.EjecutarAsync(default));
        // Still a single pending row after the second run.
        Assert.Equal(1, await baseDePrueba.Crear().Pendientes.CountAsync());
    }

    [Fact]
    public async Task UnBimestralGuardaSuMesDeArranqueYUnMensualSinDiaSeRechaza()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "REC010101AAA", RazonSocial = "Recurrentes" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        var servicio = new ServicioRecurrentes(db, new RelojFijo(new DateTimeOffset(2025, 6, 10, 18, 0, 0, TimeSpan.Zero)));
        // Helper that saves a rule titled Cierre for the company with frequency f and day dia,
        // keeping every other argument fixed.
        Task<ResultadoDespacho> Guardar(FrecuenciaRecurrente f, int? dia) => servicio.GuardarAsync([empresa.Id], null,
            new(empresa.Id, "Cierre", null, SeveridadPendiente.Media, f, null, dia, 2, 0), new(null, null), default);

        // A monthly rule with no day is refused with this message.
        Assert.Equal("El día debe ser de 1 a 31.", (await Guardar(FrecuenciaRecurrente.Mensual, null)).Mensaje);
        Assert.True((await Guardar(FrecuenciaRecurrente.Bimestral, 5)).Ok);
        // The listing describes the stored rule, and the bimonthly one records February as its
        // starting month.
        Assert.Equal("Bimestral, día 5 desde febrero", (await servicio.ListarAsync(empresa.Id, default)).Single().Regla);
    }
}
