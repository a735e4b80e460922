using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261023220202_QuitarReglasAnalisis")]
    public partial class QuitarReglasAnalisis : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Las reglas de análisis salen del modelo: su tabla se retira donde aún exista.
            migrationBuilder.Sql("IF OBJECT_ID(N'[ReglasAnalisis]', N'U') IS NOT NULL DROP TABLE [ReglasAnalisis];");
        }
    }
}
