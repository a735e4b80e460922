using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DescargaXML.Core.Datos;

/// <summary>
/// Contexto para las herramientas de EF (dotnet ef: migraciones y snapshot): SQL Server con la
/// misma configuración que el servidor; la cadena no se abre.
/// </summary>
public sealed class FabricaAppDbContextDiseno : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AppDbContext>()
            .UsarSqlServerApp("Server=.;Database=DescargaXML;Integrated Security=True;TrustServerCertificate=True")
            .Options);
}
