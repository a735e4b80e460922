/*
 * An Entity Framework Core migration bound to AppDbContext that adds the LicenciaInstalacion table
 * when applied (Up) and removes it when reverted (Down), so the two methods mirror each other.
 */
using System;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261020232746_AgregarLicenciaInstalacion")]
    public partial class AgregarLicenciaInstalacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id and FuncionamientoTicks are non-nullable, and every other column accepts
            // null. UltimoError is capped at 500 characters and AvisosEnviados at 200, while the
            // three text columns SobreJson, CredencialCifrada and RegistroJson use nvarchar(max).
            migrationBuilder.CreateTable(
                name: "LicenciaInstalacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    SobreJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CredencialCifrada = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RegistroJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ReferenciaFirmadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FuncionamientoTicks = table.Column<long>(type: "bigint", nullable: false),
                    InicioGraciaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RechazoServidor = table.Column<int>(type: "int", nullable: true),
                    UltimaRenovacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoIntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoError = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    AvisosEnviados = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    VencimientoAvisado = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is Id alone. No value-generation annotation is shown on that
                    // column, so its value is not declared here as database-generated.
                    table.PrimaryKey("PK_LicenciaInstalacion", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops the whole table, and any rows stored in it are lost.
            migrationBuilder.DropTable(
                name: "LicenciaInstalacion");
        }
    }
}
