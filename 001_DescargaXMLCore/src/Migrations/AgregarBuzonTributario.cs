using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarBuzonTributario : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting deletes these tables with their rows, so stored mailbox notifications,
            // unopened notices and cancellation requests are lost.
            migrationBuilder.DropTable(
                name: "NotificacionesBuzon");

            migrationBuilder.DropTable(
                name: "NotificacionesPorAbrirBuzon");

            migrationBuilder.DropTable(
                name: "SolicitudesCancelacionBuzon");

            // Only the mailbox check time goes; other job settings stay.
            migrationBuilder.DropColumn(
                name: "HoraBuzonTributario",
                table: "ConfiguracionesJob");
        }
    }
}
