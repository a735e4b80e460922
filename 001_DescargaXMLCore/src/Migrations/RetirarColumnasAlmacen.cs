/*
 * Migration that adds two nullable datetime2 columns, RetiroColumnasIniciadoUtc and
 * RetiroColumnasTerminadoUtc, to EstadoMigracionAlmacen on any provider, and on SQL Server also
 * runs raw SQL. Up makes ResultadoJson nullable and runs the third string of each
 * SqlCongelado.Columnas entry; Down drops the two columns and runs each entry's fourth string.
 */
using DescargaXML.Core.Datos;
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261030233454_RetirarColumnasAlmacen")]
public partial class RetirarColumnasAlmacen : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<DateTime>(
            name: "RetiroColumnasIniciadoUtc",
            table: "EstadoMigracionAlmacen",
            type: "datetime2",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "RetiroColumnasTerminadoUtc",
            table: "EstadoMigracionAlmacen",
            type: "datetime2",
            nullable: true);

        // Other providers stop here with only the two new columns, since the statements below are
        // SQL Server T-SQL.
        if (migrationBuilder.ActiveProvider != "Microsoft.EntityFrameworkCore.SqlServer") return;

        // ResultadoJson pasa a NULL-able.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'[dbo].[DeterminacionesIva]', N'ResultadoJson') IS NOT NULL\n" +
            "EXEC('ALTER TABLE [dbo].[DeterminacionesIva] ALTER COLUMN [ResultadoJson] nvarchar(max) NULL');",
            suppressTransaction: false);

        // Statements run in list order, and suppressTransaction false keeps each inside the
        // migration transaction.
        foreach (var (_, _, similar, _) in SqlCongelado.Columnas)
        {
            migrationBuilder.Sql(similar, suppressTransaction: false);
        }
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "RetiroColumnasIniciadoUtc",
            table: "EstadoMigracionAlmacen");

        migrationBuilder.DropColumn(
            name: "RetiroColumnasTerminadoUtc",
            table: "EstadoMigracionAlmacen");

        // As in Up, only SQL Server runs the per-entry scripts.
        if (migrationBuilder.ActiveProvider != "Microsoft.EntityFrameworkCore.SqlServer") return;

        // Each entry's fourth string is the one run on rollback, in list order.
        foreach (var (_, _, _, restauracion) in SqlCongelado.Columnas)
        {
            migrationBuilder.Sql(restauracion, suppressTransaction: false);
        }
    }
}
