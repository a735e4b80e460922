/*
 * Creates the application's first user only while the user table is empty: blank names or
 * passwords are rejected, and the new account is active, protected and saved with a hashed
 * password.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

public static class SeedUsuarios
{
    // Crea el primer usuario de la aplicación (el protegido) si todavía no existe ninguno.
    // No hace nada cuando ya hay usuarios.
    public static async Task EjecutarAsync(AppDbContext db, string nombreUsuario, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(nombreUsuario))
            throw new ArgumentException("El nombre de usuario no puede ir vacío.", nameof(nombreUsuario));
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("La contraseña no puede ir vacía.", nameof(password));

        // Any existing user, whatever its name, skips the seed, so later calls with other
        // credentials change nothing.
        if (await db.Usuarios.AnyAsync(ct))
            return;

        var usuario = new Usuario
        {
            NombreUsuario = nombreUsuario,
            Activo = true,
            Protegido = true
        };

        usuario.PasswordHash = new PasswordHasher<Usuario>().HashPassword(usuario, password);

        db.Usuarios.Add(usuario);
        await db.SaveChangesAsync(ct);
    }
}
