using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261118002946_AgregarCertificadoCfdi")]
    public partial class AgregarCertificadoCfdi : Migration
    {
    }
}
