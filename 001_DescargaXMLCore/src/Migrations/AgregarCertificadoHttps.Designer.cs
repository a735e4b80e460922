namespace DescargaXML.Core.Migrations
{
    public partial class AgregarCertificadoHttps : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
