using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115234519_AgregarPerfilFiscalEmpresa")]
    public partial class AgregarPerfilFiscalEmpresa : Migration
    {
    }
}
