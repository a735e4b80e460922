/*
 * Builds the second-step sign-in payload "id|seal|expiry", encrypts it with a purpose-bound data
 * protector and sends it as a cookie limited to the /Login path. Leer reverses this and returns
 * null if the cookie is missing, malformed, expired or cannot be decrypted. Borrar removes the
 * cookie.
 */
using System.Security.Cryptography;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web;

// Los datos del segundo paso del acceso van en una cookie protegida y de vida corta.
public sealed class SegundoPaso
{
    public const string NombreCookie = ".ControlAgent.SegundoPaso";
    public const string RutaCookie = "/Login";
    public const string Proposito = "ControlAgent.SegundoPaso";

    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(5);

    private readonly IDataProtector _protector;
    private TimeProvider _reloj;

    public SegundoPaso(IDataProtectionProvider proveedor, TimeProvider reloj)
    {
        _reloj    = reloj;
        _protector = proveedor.CreateProtector(Proposito);
    }

    public void Emitir(HttpContext http, Usuario usuario)
    {
        DateTimeOffset ahora = _reloj.GetUtcNow();
        // The expiry travels inside the protected payload as Unix seconds, so Leer enforces it
        // even if the browser keeps the cookie longer. For example, now = 1000 gives 1300.
        long vencimiento = (ahora + Vigencia).ToUnixTimeSeconds();

        // El sello del hash invalida la cookie si la contraseña cambia entre los dos pasos.
        string carga = usuario.Id + "|" + ServicioUsuarios.Sello(usuario.PasswordHash) + "|" + vencimiento;

        http.Response.Cookies.Append(NombreCookie, _protector.Protect(carga), Opciones(http, ahora));
    }

    public DatosSegundoPaso? Leer(HttpContext http)
    {
        if (!http.Request.Cookies.TryGetValue(NombreCookie, out string? carga) || string.IsNullOrEmpty(carga))
        {
            return null;
        }

        try
        {
            // A tampered cookie, or one protected under another purpose, makes Unprotect throw
            // CryptographicException, which is caught below as null.
            string[] partes = _protector.Unprotect(carga).Split('|');

            if (partes.Length != 3 || !int.TryParse(partes[0], out int usuarioId) ||
                !long.TryParse(partes[2], out long vencimiento))
            {
                return null;
            }

            // Because the check is >=, a cookie read in its exact expiry second is already
            // rejected.
            if (_reloj.GetUtcNow().ToUnixTimeSeconds() >= vencimiento)
            {
                return null;
            }

            return new DatosSegundoPaso(usuarioId, partes[1]);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public void Borrar(HttpContext http)
    {
        // The Path must match the one used by Append, or the browser will not drop the cookie.
        http.Response.Cookies.Delete(NombreCookie, new CookieOptions { Path = RutaCookie });
    }

    private static CookieOptions Opciones(HttpContext http, DateTimeOffset desde)
    {
        var constructor = new CookieBuilder
        {
            Name = NombreCookie,
            Path = RutaCookie,
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            SecurePolicy = CookieSecurePolicy.SameAsRequest,
            IsEssential = true,
            Expiration = Vigencia
        };

        // Building from desde sets the cookie's Expires to desde + Vigencia, the same moment as
        // the payload expiry.
        return constructor.Build(http, desde);
    }
}

public sealed record DatosSegundoPaso(int UsuarioId, string Sello);
