using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarZonaFronteraEmpresa : Migration
    {
    }
}
