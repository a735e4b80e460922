/*
 * Adds three columns to the Cfdis table and then marks some existing rows with the new flag; Down
 * drops the same three columns, and their data is lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DescargaXML.Core.Datos.AppDbContext))]
    [Migration("20261118002946_AgregarCertificadoCfdi")]
    public partial class AgregarCertificadoCfdi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "CertificadoVenceUtc",
                table: "Cfdis",
                type: "datetime2",
                nullable: true);

            // The column is non-nullable, so the default of false fills every existing row before
            // the UPDATE below sets some of them to true.
            migrationBuilder.AddColumn<bool>(
                name: "LecturaFiscalV17",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "NoCertificado",
                table: "Cfdis",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // This must run after the AddColumn above that creates the column. The inner join
            // means only rows with a matching Empresas row are updated. For example, a row with
            // RfcEmisor null, or one that differs from its company's Rfc, gets 1; a row whose
            // RfcEmisor equals its company's Rfc keeps 0.
            migrationBuilder.Sql("UPDATE c SET LecturaFiscalV17 = 1 FROM Cfdis c JOIN Empresas e ON e.Id = c.EmpresaId WHERE c.RfcEmisor IS NULL OR c.RfcEmisor <> e.Rfc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CertificadoVenceUtc",
                table: "Cfdis");

            migrationBuilder.DropColumn(
                name: "LecturaFiscalV17",
                table: "Cfdis");

            migrationBuilder.DropColumn(
                name: "NoCertificado",
                table: "Cfdis");
        }
    }
}
