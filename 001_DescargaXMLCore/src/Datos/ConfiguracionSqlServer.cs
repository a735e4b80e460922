using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;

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

    /// <summary>
    /// La base de la app según <c>BaseDatos:Proveedor</c>: SQL Server (lo predeterminado) o "Sqlite",
    /// la base local de prueba, cuyo esquema sale del modelo y no de las migraciones.
    /// </summary>
    public static bool EsSqlite(IConfiguration configuracion) =>
        string.Equals(configuracion["BaseDatos:Proveedor"], "Sqlite", StringComparison.OrdinalIgnoreCase);

    /// <summary>El proveedor que elige <see cref="EsSqlite"/>, con OpenIddict encima en ambos casos.</summary>
    public static DbContextOptionsBuilder UsarBaseApp(this DbContextOptionsBuilder opciones, IConfiguration configuracion)
    {
        var cadena = configuracion.GetConnectionString("AppDb")!;
        if (!EsSqlite(configuracion))
            return opciones.UsarSqlServerApp(cadena);
        Microsoft.EntityFrameworkCore.OpenIddictEntityFrameworkCoreHelpers.UseOpenIddict(opciones.UseSqlite(cadena));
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
