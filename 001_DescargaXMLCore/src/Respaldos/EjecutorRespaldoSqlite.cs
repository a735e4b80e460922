using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Respaldos;

/// <summary>
/// El ejecutor del sustituto SQLite, la base local de prueba que hace las veces de SQL Server
/// (<c>BaseDatos:Proveedor=Sqlite</c>): copia la base entera con <c>VACUUM INTO</c> al archivo que pide el
/// trabajo. La copia es una base SQLite que se abre tal cual, aunque se llame .bak.
/// </summary>
public sealed class EjecutorRespaldoSqlite : IEjecutorRespaldoSql
{
    private readonly AppDbContext _db;

    public EjecutorRespaldoSqlite(AppDbContext db)
    {
        _db = db;
    }

    // La ruta viaja como parámetro; SQLite la resuelve en esta misma máquina.
    public async Task RespaldarAsync(string rutaBak, CancellationToken ct)
        => await _db.Database.ExecuteSqlAsync($"VACUUM INTO {rutaBak}", ct);
}
