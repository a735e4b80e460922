/*
 * Checks that saving a Usuario sets a 16-byte RowVersion only on update and gives it a new value
 * on every later update.
 */
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class DatosTests
{
    [Fact]
    public void GuardarUnUsuarioModificadoLeDaOtraVersionDeRenglon()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var usuario = new Usuario { NombreUsuario = "ana", Activo = true };
        db.Usuarios.Add(usuario);
        db.SaveChanges();
        // The insert alone leaves RowVersion null; only the next modification assigns it.
        Assert.Null(usuario.RowVersion);

        usuario.Nombre = "Ana";
        db.SaveChanges();
        var primera = usuario.RowVersion;
        Assert.Equal(16, primera!.Length);

        usuario.Apellidos = "López";
        db.SaveChanges();
        Assert.NotEqual(primera, usuario.RowVersion);
        using var lectura = baseDePrueba.Crear();
        // A second context reading without tracking sees the same bytes, so the value is the
        // stored one and not just set on the tracked entity.
        Assert.Equal(usuario.RowVersion, lectura.Usuarios.AsNoTracking().Single().RowVersion);
    }
}
