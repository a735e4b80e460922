#pragma warning disable CA1861
#nullable disable

using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261020232746_AgregarLicenciaInstalacion")]
    public partial class AgregarLicenciaInstalacion : Migration
    {
    }
}
