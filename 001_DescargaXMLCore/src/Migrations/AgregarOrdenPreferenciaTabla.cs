using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(Datos.AppDbContext))]
    [Migration("20261115225605_AgregarOrdenPreferenciaTabla")]
    public partial class AgregarOrdenPreferenciaTabla : Migration { }
}
