using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261009144111_AgregarExclusionesObligacion")]
public partial class AgregarExclusionesObligacion : Migration;
