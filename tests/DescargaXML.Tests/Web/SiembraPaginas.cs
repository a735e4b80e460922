using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

/// <summary>Rows the page tests put in the host's database: a company of their own per test.</summary>
internal static class SiembraPaginas
{
    private static int _siguiente;

    /// <summary>A new active company with a unique RFC; returns it as saved.</summary>
    public static Empresa Empresa(HostWeb host, string razonSocial = "Empresa de prueba") => host.Con(db =>
    {
        var n = Interlocked.Increment(ref _siguiente);
        var letras = new string(new[] { (char)('A' + n / 26 % 26), (char)('A' + n % 26) });
        var empresa = new Empresa { Rfc = $"V{letras}010101AA{n % 10}", RazonSocial = razonSocial, CreadoUtc = DateTime.UtcNow };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        return empresa;
    });

    public static int UsuarioId(HostWeb host, string nombre = HostWeb.Admin) =>
        host.Con(db => db.Usuarios.Single(u => u.NombreUsuario == nombre).Id);

    /// <summary>GETs a page, asserts 200 (with the body on failure) and returns its text with the HTML entities decoded.</summary>
    public static async Task<string> LeerAsync(HttpClient cliente, string url)
    {
        var respuesta = await cliente.GetAsync(url);
        var cuerpo = await respuesta.Content.ReadAsStringAsync();
        Assert.True(respuesta.StatusCode == HttpStatusCode.OK, $"{url}: {(int)respuesta.StatusCode} {cuerpo[..Math.Min(cuerpo.Length, 3000)]}");
        return WebUtility.HtmlDecode(cuerpo);
    }
}
