/*
 * Builds a supervisor with an email address and the medium-alert flag, a team member and an
 * administrator without email. It then adds pending items of different severity and due date
 * around a fixed "now" and checks how ArmadorResumenAvisos sorts them into sections. It also
 * covers the SoloAltos send type and the cases where no summary is built.
 */
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Core;

public class AvisosTests
{
    [Fact]
    public async Task ElResumenDelSupervisorJuntaLoSuyoPorVencimientoYLoUrgenteDeSuEquipo()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var supervisor = new Usuario { NombreUsuario = "sup", Nombre = "Sara", Rol = RolUsuario.Supervisor, Activo = true, Correo = "sara@x.mx", AvisosMedia = true };
        var miembro = new Usuario { NombreUsuario = "mario", Nombre = "Mario", Rol = RolUsuario.Contador, Activo = true };
        var sinCorreo = new Usuario { NombreUsuario = "nadie", Rol = RolUsuario.Administrador, Activo = true };
        db.Usuarios.AddRange(supervisor, miembro, sinCorreo);
        db.SaveChanges();
        var equipo = new Equipo { Nombre = "Norte", SupervisorId = supervisor.Id };
        db.Equipos.Add(equipo);
        db.SaveChanges();
        miembro.EquipoId = equipo.Id;
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa", ResponsableId = supervisor.Id };
        db.Empresas.Add(empresa);
        db.SaveChanges();

        // Hoy es el 10 de junio de 2025 en México.
        var ahora = new DateTime(2025, 6, 10, 18, 0, 0, DateTimeKind.Utc);
        DateOnly hoy = new(2025, 6, 10);
        var n = 0;
        // n is incremented before use, so the first item is "P1" / "Pendiente 1". PrimeraVezUtc
        // defaults to ten days before ahora, so an item only counts as new when a later time is
        // passed in.
        PendienteCliente Pendiente(Usuario? responsable, SeveridadPendiente severidad, DateOnly? vence, DateTime? primeraVez = null) => new()
        {
            EmpresaId = empresa.Id, Tipo = TipoPendiente.Manual, Clave = "P" + ++n, Titulo = "Pendiente " + n, ResponsableId = responsable?.Id,
            Severidad = severidad, Vencimiento = vence, PrimeraVezUtc = primeraVez ?? ahora.AddDays(-10),
        };
        // The supervisor's items are Alta due yesterday (overdue), Media due today, Media in five
        // days (upcoming) and a Media with no due date first seen two hours ago (new). Pendiente 6
        // is the member's Alta. The member's Media and the unassigned Alta do not appear in the
        // asserts.
        db.Pendientes.AddRange(
            Pendiente(supervisor, SeveridadPendiente.Alta, hoy.AddDays(-1)),
            Pendiente(supervisor, SeveridadPendiente.Media, hoy),
            // Baja: el supervisor no la recibe.
            Pendiente(supervisor, SeveridadPendiente.Baja, hoy.AddDays(3)),
            Pendiente(supervisor, SeveridadPendiente.Media, hoy.AddDays(5)),
            Pendiente(supervisor, SeveridadPendiente.Media, null, ahora.AddHours(-2)),
            Pendiente(miembro, SeveridadPendiente.Alta, null),
            Pendiente(miembro, SeveridadPendiente.Media, hoy.AddDays(2)),
            Pendiente(null, SeveridadPendiente.Alta, null));
        db.SaveChanges();
        var armador = new ArmadorResumenAvisos(db);

        var resumen = (await armador.ArmarAsync(supervisor.Id, TipoEnvioAviso.Resumen, ahora, default))!;

        // Each bucket holds exactly one item. The Baja item due in three days is not counted.
        Assert.Equal((1, 1, 1, 1), (resumen.Vencidos, resumen.VencenHoy, resumen.Proximos, resumen.Nuevos));
        Assert.Equal(["vencidos", "hoy", "proximos", "nuevos", "equipo"], resumen.Secciones.Select(s => s.Clave));
        // The team section has one group for the one member, titled with the member's name and
        // holding only Pendiente 6.
        var delEquipo = Assert.Single(resumen.Secciones[4].Grupos);
        Assert.Equal(("Mario", "Pendiente 6"), (delEquipo.Titulo, Assert.Single(delEquipo.Renglones).Descripcion));
        Assert.Equal(("Norte", 1, 1), (resumen.NombreEquipo, resumen.PersonasEquipo, resumen.ClientesPropios));

        // With SoloAltos only the Alta overdue item remains.
        var soloAltos = (await armador.ArmarAsync(supervisor.Id, TipoEnvioAviso.SoloAltos, ahora, default))!;
        Assert.Equal((1, 0, 0, 0), (soloAltos.Vencidos, soloAltos.VencenHoy, soloAltos.Proximos, soloAltos.Nuevos));

        // A user without an email address gets null, and so does an id that does not exist.
        Assert.Null(await armador.ArmarAsync(sinCorreo.Id, TipoEnvioAviso.Resumen, ahora, default));
        Assert.Null(await armador.ArmarAsync(999, TipoEnvioAviso.Resumen, ahora, default));
    }
}
