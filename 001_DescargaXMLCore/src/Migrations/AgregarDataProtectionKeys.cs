using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022044744_AgregarDataProtectionKeys")]
    /// <inheritdoc />
    public partial class AgregarDataProtectionKeys : Migration
    {
    }
}
