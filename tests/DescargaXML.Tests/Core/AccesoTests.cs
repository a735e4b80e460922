/*
 * Exercises the company visibility rule and the assignment service against an in-memory SQLite
 * database. The first test seeds users of each role, a team led by the supervisor, five companies
 * with varied owners and one support row. It then compares the company ids that
 * ReglaVisibilidad.CalcularAsync returns for each user. The second test seeds fixed ids in one
 * context. Each Guardar and Leer call then opens a fresh context from the same BaseDePrueba, so
 * every check sees only what earlier saves committed.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Tests.Core;

public class AccesoTests
{
    [Fact]
    public async Task CadaUsuarioVeLasEmpresasQueAtiendeElOSuEquipo()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        // Local factory in which users are active unless told otherwise, so only the inactive
        // admin passes activo: false.
        Usuario Nuevo(string nombre, RolUsuario rol, bool activo = true) => new() { NombreUsuario = nombre, Rol = rol, Activo = activo };
        var admin = Nuevo("admin", RolUsuario.Administrador);
        var supervisor = Nuevo("sup", RolUsuario.Supervisor);
        var miembro = Nuevo("miembro", RolUsuario.Contador);
        var solo = Nuevo("solo", RolUsuario.Contador);
        var inactivo = Nuevo("inactivo", RolUsuario.Administrador, activo: false);
        db.Usuarios.AddRange(admin, supervisor, miembro, solo, inactivo);
        db.SaveChanges();
        var equipo = new Equipo { Nombre = "Equipo", SupervisorId = supervisor.Id };
        db.Equipos.Add(equipo);
        db.SaveChanges();
        // The team's Id exists only after the SaveChanges above. Because db still tracks miembro,
        // this change is written by the SaveChanges after the companies are added.
        miembro.EquipoId = equipo.Id;

        // The RFC is built from n, e.g. n = 3 gives "EMP010103AAA", so each company gets a
        // distinct RFC. A null responsable leaves ResponsableId null.
        Empresa Nueva(int n, Usuario? responsable) => new() { Rfc = $"EMP01010{n}AAA", RazonSocial = "E" + n, ResponsableId = responsable?.Id };
        var e1 = Nueva(1, miembro);
        var e2 = Nueva(2, null);
        var e3 = Nueva(3, supervisor);
        var e4 = Nueva(4, null);
        var e5 = Nueva(5, solo);
        db.Empresas.AddRange(e1, e2, e3, e4, e5);
        db.SaveChanges();
        // This support row is the only link between solo and e2, which has no responsable.
        db.Set<EmpresaApoyo>().Add(new EmpresaApoyo { EmpresaId = e2.Id, UsuarioId = solo.Id });
        db.SaveChanges();

        // CalcularAsync can return null, and the null-conditional then makes Visibles return null
        // instead of throwing.
        async Task<HashSet<int>?> Visibles(Usuario u) => (await ReglaVisibilidad.CalcularAsync(db, u.Id, default))?.Empresas;

        // The admin sees all five companies, including e2 and e4, which have no responsable.
        Assert.Equal([e1.Id, e2.Id, e3.Id, e4.Id, e5.Id], (await Visibles(admin))!.Order());
        // The supervisor sees e3, which is their own, and e1, which belongs to a team member. They
        // do not see the unassigned companies.
        Assert.Equal([e1.Id, e3.Id], (await Visibles(supervisor))!.Order());
        // solo reaches e5 as responsable and e2 only through the support row.
        Assert.Equal([e2.Id, e5.Id], (await Visibles(solo))!.Order());
        // Un contador no ve lo de su equipo, solo lo suyo.
        Assert.Equal([e1.Id], (await Visibles(miembro))!.Order());
        // An inactive user, even an administrator, gets null rather than an empty set, and so does
        // an id that does not exist.
        Assert.Null(await ReglaVisibilidad.CalcularAsync(db, inactivo.Id, default));
        Assert.Null(await ReglaVisibilidad.CalcularAsync(db, 999, default));
        // Besides the company set, the result carries the user's role.
        Assert.Equal(RolUsuario.Supervisor, (await ReglaVisibilidad.CalcularAsync(db, supervisor.Id, default))!.Value.Rol);
    }

    [Fact]
    public async Task QuienNoAdministraSoloAsignaASuEquipoYConservaLoDeFuera()
    {
        using var baseDePrueba = new BaseDePrueba();
        using (var db = baseDePrueba.Crear())
        {
            // Explicit ids let the later Guardar and Leer calls refer to users 1 to 4 and
            // companies 1 and 2 directly.
            db.Usuarios.AddRange(
                new Usuario { Id = 1, NombreUsuario = "admin", Rol = RolUsuario.Administrador, Activo = true },
                new Usuario { Id = 2, NombreUsuario = "sup", Rol = RolUsuario.Supervisor, Activo = true },
                new Usuario { Id = 3, NombreUsuario = "miembro", Rol = RolUsuario.Contador, Activo = true },
                new Usuario { Id = 4, NombreUsuario = "externo", Rol = RolUsuario.Contador, Activo = true });
            db.SaveChanges();
            db.Equipos.Add(new Equipo { Id = 1, Nombre = "Norte", SupervisorId = 2 });
            db.SaveChanges();
            // Find returns the tracked user, so this team assignment is saved by the SaveChanges
            // after the companies.
            db.Usuarios.Find(3)!.EquipoId = 1;
            db.Empresas.AddRange(
                new Empresa { Id = 1, Rfc = "UNO010101AAA", RazonSocial = "Uno", ResponsableId = 2 },
                new Empresa { Id = 2, Rfc = "DOS010101AAA", RazonSocial = "Dos", ResponsableId = 4 });
            db.SaveChanges();
            // Company 1 gets support from user 4, who is outside the team. Company 2 gets support
            // from team member 3.
            db.EmpresasApoyo.AddRange(new EmpresaApoyo { EmpresaId = 1, UsuarioId = 4 }, new EmpresaApoyo { EmpresaId = 2, UsuarioId = 3 });
            db.SaveChanges();
        }

        // Each save runs in its own context through an AccesoEmpresas built for user quien, which
        // decides what that user may change.
        async Task<ResultadoUsuario> Guardar(int quien, int empresa, int? responsable, params int[] apoyos)
        {
            using var db = baseDePrueba.Crear();
            return await new ServicioAsignacion(db).GuardarAsync(new AccesoEmpresas(db, quien), empresa, responsable, apoyos, default);
        }
        // Responsable y apoyos, p. ej. «3: 3,4».
        string Leer(int empresa)
        {
            using var db = baseDePrueba.Crear();
            // The result is formatted as the responsable id, ": ", then the sorted support ids
            // joined with commas. Company 2 with responsable 4 and no support reads "4: ".
            return db.Empresas.Find(empresa)!.ResponsableId + ": " +
                string.Join(",", db.EmpresasApoyo.Where(a => a.EmpresaId == empresa).Select(a => a.UsuarioId).OrderBy(u => u));
        }

        // A Contador is refused outright, even when assigning to themselves.
        Assert.Equal("No tienes permiso para asignar clientes.", (await Guardar(3, 2, 3, 3)).Error);
        // Supervisor 2 naming outside user 4 as support is refused as a whole.
        Assert.Equal("Solo puedes asignar a personas de tu equipo.", (await Guardar(2, 1, 3, 4)).Error);
        // El apoyo de fuera del equipo se queda aunque el supervisor no lo mande.
        Assert.True((await Guardar(2, 1, 3, 3)).Exito);
        // The supervisor sent only 3 as support, yet 4 remains, giving "3: 3,4".
        Assert.Equal("3: 3,4", Leer(1));
        // Al responsable de fuera del equipo solo lo puede dejar como está.
        Assert.False((await Guardar(2, 2, 3)).Exito);
        // Keeping responsable 4 succeeds. Support 3 was not resent and is removed, so the result
        // is "4: ".
        Assert.True((await Guardar(2, 2, 4)).Exito);
        Assert.Equal("4: ", Leer(2));

        using (var db = baseDePrueba.Crear())
        {
            var servicio = new ServicioAsignacion(db);
            Assert.Equal("Ese usuario ya no existe.", (await servicio.AsignarResponsableMasivoAsync(new AccesoEmpresas(db, 1), [1, 2], 99, default)).Error);
            // The repeated id 1 in the list does not cause a failure, and both companies end up
            // with responsable 2.
            Assert.True((await servicio.AsignarResponsableMasivoAsync(new AccesoEmpresas(db, 1), [1, 2, 1], 2, default)).Exito);
        }
        // The bulk responsable change leaves the existing support rows untouched.
        Assert.Equal("2: 3,4", Leer(1));
        Assert.Equal("2: ", Leer(2));
    }
}
