/*
 * Adds to the Cfdis table a required bit flag and an optional string column of up to 20
 * characters, then sets the flag on existing rows; Down drops both columns and their data.
 */
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115234948_AgregarRegistroPatronalCfdi")]
    public partial class AgregarRegistroPatronalCfdi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows start as false through this default until the update below runs.
            migrationBuilder.AddColumn<bool>(
                name: "LecturaFiscalV16",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows get null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "RegistroPatronal",
                table: "Cfdis",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // Sets the flag on every row whose TipoComprobante is not 'N', and the explicit IS
            // NULL test is needed because <> alone yields unknown for null and would skip those
            // rows; rows of type 'N' keep false.
            migrationBuilder.Sql("UPDATE Cfdis SET LecturaFiscalV16 = 1 WHERE TipoComprobante <> 'N' OR TipoComprobante IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LecturaFiscalV16",
                table: "Cfdis");

            migrationBuilder.DropColumn(
                name: "RegistroPatronal",
                table: "Cfdis");
        }
    }
}
