using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof( DescargaXML.Core.Datos.AppDbContext))]
    [Migration("20261106155935_AgregarRespaldosManuales")]
    public partial class AgregarRespaldosManuales : Migration
    {
    }
}
