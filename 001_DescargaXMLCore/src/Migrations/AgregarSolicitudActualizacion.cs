using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022043152_AgregarSolicitudActualizacion")]
    public partial class AgregarSolicitudActualizacion : Migration { }
}
