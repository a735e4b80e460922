using Microsoft.EntityFrameworkCore.Migrations;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261022221212_AgregarPedimentosIva")]
    public partial class AgregarPedimentosIva : Migration
    {
    }
}
