using Microsoft.EntityFrameworkCore.Migrations;
namespace DescargaXML.Core.Migrations
{
    public partial class AgregarCertificadoHttps : Migration
    {
        /// <summary>
        /// Rolling back drops both tables, permanently deleting their stored rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
    {
 	migrationBuilder.DropTable("ConfiguracionHttps");
 	migrationBuilder.DropTable("SolicitudesCertificado");
    }

    }
}
