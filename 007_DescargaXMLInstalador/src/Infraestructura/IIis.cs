namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Sitios y grupos de aplicaciones de IIS, desde <c>WebAdministration</c>.
/// </summary>
/// <remarks>
/// No conoce rutas de la aplicación ni criterios de «nuestro» o «ajeno».
/// Devuelve datos crudos; decidir se hace en el servicio de despliegue.
/// </remarks>
public interface IIis
{
    /// <summary>
    /// Keyed by port, so at most one site name is reported per port.
    /// </summary>
    IReadOnlyDictionary<int,string> PuertosDeSitios();
    /// <summary><c>true</c> si existe un sitio o un grupo de aplicaciones con este nombre.</summary>
    bool SitioOAppPoolExiste(string nombre);
    /// <summary>
    /// Create-or-update, so calling it on an existing pool is expected.
    /// </summary>
    void CrearOActualizarAppPool(string nombre);
    /// <param name="puerto">Sin enlaces HTTPS y sin certificado.</param>
    void CrearOActualizarSitio(string nombre,string appPool,string carpeta,int puerto);
    void DetenerAppPool(string nombre);
    void IniciarAppPool(string nombre);
    void IniciarSitio(string nombre);
    /// <summary>Nombre del sitio y carpeta física de cada uno.</summary>
    IReadOnlyDictionary<string,string> CarpetasDeSitios();
    void EliminarSitio(string nombre);
    void EliminarAppPool(string nombre);
    IReadOnlyList<string> AplicacionesDelAppPool(string nombre);
}
