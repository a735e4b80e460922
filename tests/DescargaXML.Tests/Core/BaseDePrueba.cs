/*
 * Keeps one in-memory SQLite connection open for as long as the object lives, because the database
 * disappears when the connection closes. Every context from Crear shares that connection, so data
 * saved through one is visible to the rest.
 */
using DescargaXML.Core.Datos;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

/// <summary>An in-memory SQLite AppDbContext with the schema built from the model.</summary>
public sealed class BaseDePrueba : IDisposable
{
    private readonly SqliteConnection _conexion = new("Data Source=:memory:");

    public BaseDePrueba()
    {
        _conexion.Open();
        using var db = Crear();
        db.Database.EnsureCreated();
    }

    public AppDbContext Crear() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_conexion).Options);

    public void Dispose() => _conexion.Dispose();
}
