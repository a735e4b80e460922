using DescargaXML.Core.Almacen;

using DescargaXML.Core.Dominio;

using DescargaXML.Core.Datos;

using DescargaXML.Core.PortalSat;



namespace DescargaXML.Core.Declaraciones;



/// <summary>

/// Adaptador de la consulta anual sobre el servicio comun de declaraciones del portal.

/// </summary>

public sealed class ServicioDeclaracionAnualPortal(AppDbContext db, IClientePortalSat cliente, ServicioIntentosPortalSat intentos, DocumentosAlmacen? documentos = null) : ServicioDeclaracionesPortal(db, cliente, intentos, documentos)
{
	/// <summary>
	/// These two overrides tell the shared base which portal document type this adapter handles.
	/// </summary>
	public override TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.DeclaracionAnual;

	/// <summary>
	/// Together with the document type above, this sets the declaration family the adapter works
	/// on.
	/// </summary>
	protected override FamiliaDeclaracion Familia => FamiliaDeclaracion.Anual;

}
