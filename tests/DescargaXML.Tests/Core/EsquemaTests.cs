/*
 * Checks that the data model's schema is created in the SQLite test database and accepts a minimal
 * Empresa.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Core;

public class EsquemaTests
{
    [Fact]
    public void ElModeloCreaSuEsquemaEnSqlite()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        db.Empresas.Add(new Empresa { Rfc = "AAA010101AAA", RazonSocial = "Prueba" });
        db.SaveChanges();
        Assert.Equal(1, db.Empresas.Count());
    }
}
