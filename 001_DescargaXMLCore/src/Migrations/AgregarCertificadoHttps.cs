/*
 * Adds the schema for HTTPS certificate settings and certificate requests to the database mapped
 * by AppDbContext. Up creates two independent tables and an index, and Down drops both tables. EF
 * Core runs Up when a database is migrated forward past this migration and Down when it is rolled
 * back before it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Migrations;
namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261210153826_AgregarCertificadoHttps")]
    public partial class AgregarCertificadoHttps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id here has no identity annotation, unlike the request table below, so the code that
            // inserts a row must set Id itself. String columns map to nvarchar(n) with the same
            // maxLength, and SQL Server rejects longer values instead of truncating them.
            migrationBuilder.CreateTable(
                name: "ConfiguracionHttps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    Dominio = table.Column<string>(type: "nvarchar(253)", maxLength: 253, nullable: true),
                    Puerto = table.Column<int>(type: "int", nullable: false),
                    Correo = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Modo = table.Column<int>(type: "int", nullable: true),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    HuellaAplicada = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Emisor = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    VenceUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoResultado = table.Column<int>(type: "int", nullable: true),
                    UltimoMensaje = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    UltimoIntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimaRevisionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TsPlusDetectado = table.Column<bool>(type: "bit", nullable: true),
                    TsPlusArchivo = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: true),
                    TsPlusDominio = table.Column<string>(type: "nvarchar(253)", maxLength: 253, nullable: true),
                    TsPlusHuella = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    TsPlusVenceUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TsPlusRequiereContrasena = table.Column<bool>(type: "bit", nullable: false),
                    ContrasenaTsPlusCifrada = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    Puerto80Libre = table.Column<bool>(type: "bit", nullable: true),
                    Puerto80Ocupado = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    PuertosOcupados = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // The only constraint is the primary key on Id: there are no foreign keys,
                    // unique constraints or indexes on other columns.
                    table.PrimaryKey("PK_ConfiguracionHttps", x => x.Id);
                });

            // Id is an identity column seeded at 1 with step 1, so SQL Server assigns it on
            // insert. PayloadCifrado is the only column declared as nvarchar(max), and
            // SolicitadaPor is the only string column that cannot be null.
            migrationBuilder.CreateTable(
                name: "SolicitudesCertificado",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Modo = table.Column<int>(type: "int", nullable: true),
                    Dominio = table.Column<string>(type: "nvarchar(253)", maxLength: 253, nullable: true),
                    Puerto = table.Column<int>(type: "int", nullable: false),
                    Correo = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    PayloadCifrado = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitadaPor = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    CreadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    AtendidaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Resultado = table.Column<int>(type: "int", nullable: true),
                    Mensaje = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SolicitudesCertificado", x => x.Id);
                });

            // This is a non-unique index on the nullable AtendidaUtc column. It lets queries
            // filter or sort requests by that value, including rows where it is still null,
            // without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_SolicitudesCertificado_AtendidaUtc",
                table: "SolicitudesCertificado",
                column: "AtendidaUtc");
        }

        /// <summary>
        /// Down undoes Up. Dropping a table also drops its primary key and the AtendidaUtc index,
        /// so no separate DropIndex call is needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
    {
 	// Neither table references the other, so the order of the two drops does not matter. All rows
 	// in both tables are lost.
 	migrationBuilder.DropTable("ConfiguracionHttps");
 	migrationBuilder.DropTable("SolicitudesCertificado");
    }

    }
}
