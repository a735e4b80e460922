using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace DescargaXML.Core.Datos;

/// <summary>
/// Opciones propias de ESTE servidor sobre SQL Server, centralizadas para que todos los
/// registros del contexto queden igual.
/// </summary>
public static class ConfiguracionSqlServer
{
    /// <summary>
    /// Nivel de compatibilidad de SQL Server que se fija en el proveedor.
    /// </summary>
    public const int NivelCompatibilidad = 140;

    /// <summary>
    /// SQL Server con el nivel de compatibilidad fijado + OpenIddict encima, en el mismo
    /// contexto del servidor.
    /// </summary>
    public static DbContextOptionsBuilder<AppDbContext> UsarSqlServerApp(
        this DbContextOptionsBuilder<AppDbContext> opciones, string cadena)
    {
        // OpenIddict sobre el MISMO contexto.
        Microsoft.EntityFrameworkCore.OpenIddictEntityFrameworkCoreHelpers.UseOpenIddict(
            opciones.UseSqlServer(cadena, o => { o.UseCompatibilityLevel(NivelCompatibilidad); }));
        // EF Core emits only SQL allowed at NivelCompatibilidad, and raising it can produce
        // statements an older server rejects. The builder is returned for chaining.
        return opciones;
    }

    /// <summary>Versión sin genéricos, según necesiten los registros del DI.</summary>
    public static DbContextOptionsBuilder UsarSqlServerApp(
        this DbContextOptionsBuilder opciones, string cadena)
    {
        // OpenIddict sobre el MISMO contexto.
        Microsoft.EntityFrameworkCore.OpenIddictEntityFrameworkCoreHelpers.UseOpenIddict(
            opciones.UseSqlServer(cadena, o => { o.UseCompatibilityLevel(NivelCompatibilidad); }));
        // This must stay identical to the generic overload so every registration gets the same
        // provider and OpenIddict setup.
        return opciones;
    }
}
