using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DescargaXML.Core.Datos.AppDbContext))]
    [Migration("20261124231950_AgregarPlataformasMcp")]
    public partial class AgregarPlataformasMcp : Migration
    {
    }
}
