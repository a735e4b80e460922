/*
 * Reads the current user's role from the request's Items under "dx:rol". It returns null when the
 * entry is missing or is not a RolUsuario, and EsAdministrador is then false.
 */
using Microsoft.AspNetCore.Http;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages;

public static class RolActual
{
    public const string Clave = "dx:rol";

    public static RolUsuario? De(HttpContext contexto)
        => contexto.Items.TryGetValue(Clave, out var valor) && valor is RolUsuario rol
            ? rol
            : null;

    public static bool EsAdministrador(HttpContext contexto)
        => De(contexto) == RolUsuario.Administrador;
}
