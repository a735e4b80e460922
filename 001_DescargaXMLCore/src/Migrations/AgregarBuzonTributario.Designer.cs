using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261015140147_AgregarBuzonTributario")]
    public partial class AgregarBuzonTributario : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
