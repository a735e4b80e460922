using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// La DIOT del portal: los cuatro tipos de constancia —<em>DIOT REGISTRO SST</em>,
/// <em>…COMPLEMENTARIA</em>, <em>…NORMAL</em> y <em>…SUST</em>— son la DIOT anual, y
/// «sustituye» se lee igual que una corrección normal.
/// </summary>
public sealed class ServicioDiotPortal(
    AppDbContext db,
    IClientePortalSat cliente,
    ServicioIntentosPortalSat intentos,
    DocumentosAlmacen? documentos = null)
    : ServicioDeclaracionesPortal(db, cliente, intentos, documentos)
{
    /// <summary>
    /// The Diot family keeps these returns out of the income reader, which only picks up the
    /// Mensual family.
    /// </summary>
    public override TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.Diot;

    /// <summary>La familia con su propia lista de administración.</summary>
    protected override FamiliaDeclaracion Familia => FamiliaDeclaracion.Diot;
}
