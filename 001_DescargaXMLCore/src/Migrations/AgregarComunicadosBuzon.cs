using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261028005651_AgregarComunicadosBuzon")]
public partial class AgregarComunicadosBuzon : Migration
{
}
