using DescargaXML.Core.Datos;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Ejecuta un intento del portal del SAT registrado en la base de datos, con los documentos del portal disponibles.
/// </summary>
public sealed class IntentoPortalSatJob
{
    private readonly AppDbContext _db;
    private readonly IEnumerable<IDocumentoPortalSat> _documentos;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Receives every registered IDocumentoPortalSat implementation, along with the context and the
    /// attempt service used to run an attempt by id.
    /// </summary>
    public IntentoPortalSatJob(AppDbContext db, IEnumerable<IDocumentoPortalSat> documentos, ServicioIntentosPortalSat intentos)
    {
        _db = db; _documentos = documentos; _intentos = intentos;
    }
}
