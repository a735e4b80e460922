using System;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    /// <summary>
    /// Permisos por plataforma que autoriza el técnico para usar el MCP, y la
    /// bitácora de quién encendió o apagó Claude o la IA local.
    /// El SQL que siembra los valores iniciales vive en la constante de abajo
    /// para que la prueba de migración lo ejecute igual que en el servidor.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261124231950_AgregarPlataformasMcp")]
    public partial class AgregarPlataformasMcp : Migration
    {
        /// <summary>
        /// Siembra los valores iniciales: Claude y la IA local quedan encendidos
        /// solo si el aviso ya se había aceptado bajo el permiso único que esta
        /// migración reemplaza, y se registra esa activación en la bitácora. El
        /// bit Claude vale 1 y el de IA local 8, de modo que el inicial es 9.
        /// Sin aviso aceptado queda en 0 y el técnico elige plataforma por
        /// plataforma desde Ajustes al aceptarlo.
        /// </summary>
        public const string SqlPlataformasIniciales = @"
UPDATE ConfiguracionMcp SET PlataformasPermitidas = 9
WHERE Id = 1 AND AvisoAceptadoUtc IS NOT NULL;

INSERT INTO AvisosPlataformaMcp (Plataforma, Encendida, UsuarioId, NombreUsuario, FechaUtc)
SELECT 'Claude', 1, c.AvisoAceptadoPorUsuarioId, u.NombreUsuario, c.AvisoAceptadoUtc
FROM ConfiguracionMcp c
LEFT JOIN Usuarios u ON u.Id = c.AvisoAceptadoPorUsuarioId
WHERE c.Id = 1 AND c.AvisoAceptadoUtc IS NOT NULL;

INSERT INTO AvisosPlataformaMcp (Plataforma, Encendida, UsuarioId, NombreUsuario, FechaUtc)
SELECT 'Local', 1, c.AvisoAceptadoPorUsuarioId, u.NombreUsuario, c.AvisoAceptadoUtc
FROM ConfiguracionMcp c
LEFT JOIN Usuarios u ON u.Id = c.AvisoAceptadoPorUsuarioId
WHERE c.Id = 1 AND c.AvisoAceptadoUtc IS NOT NULL;
";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Default 0 leaves every existing row with no platform allowed until the seed runs.
            migrationBuilder.AddColumn<int>(
                name: "PlataformasPermitidas",
                table: "ConfiguracionMcp",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable, so log rows written before this column keep their null platform.
            migrationBuilder.AddColumn<string>(
                name: "Plataforma",
                table: "BitacoraMcp",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // UsuarioId has no foreign key. The seed's LEFT JOIN still logs the activation when
            // the user row is gone, leaving NombreUsuario null.
            migrationBuilder.CreateTable(
                name: "AvisosPlataformaMcp",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1"),
                    Plataforma = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Encendida = table.Column<bool>(type: "bit", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: true),
                    NombreUsuario = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AvisosPlataformaMcp", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AvisosPlataformaMcp_FechaUtc",
                table: "AvisosPlataformaMcp",
                column: "FechaUtc");

            // Must run after the column and table above exist, since the seed updates
            // PlataformasPermitidas and inserts into AvisosPlataformaMcp. Only the row with Id 1
            // is touched; with no accepted notice the value stays 0 and nothing is logged.
            migrationBuilder.Sql(SqlPlataformasIniciales);
        }

        /// <summary>
        /// Reverting deletes every platform switch and its log rows. The seeded value 9 is not
        /// carried back anywhere.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AvisosPlataformaMcp");

            migrationBuilder.DropColumn(
                name: "PlataformasPermitidas",
                table: "ConfiguracionMcp");

            migrationBuilder.DropColumn(
                name: "Plataforma",
                table: "BitacoraMcp");
        }
    }
}
