using DescargaXML.Core.Security;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Trato con SQL Server para la instalación: probar, respaldar y migrar.
/// </summary>
/// <remarks>
/// Cada método entra ahí y sale al terminar: nunca deja una conexión abierta
/// estorbando a la aplicación.
/// </remarks>
public interface ISqlAdmin
{
    /// <summary>
    /// Takes the application database string, not master.
    /// </summary>
    Task<IReadOnlyList<SecretoBase>> LeerSecretosAsync(string cadenaAppDb);
    Task ReescribirSecretosAsync(string cadenaAppDb,IReadOnlyList<SecretoBase> cambios);
    Task<string?> CuentaServicioSqlAsync(string cadenaMaster);
    Task<bool> SqlEsLocalAsync(string cadenaMaster);
    /// <summary>Si conecta, la versión del servidor. Si no, el motivo.</summary>
    Task<string?> ProbarAsync(string cadenaMaster);
    Task<bool> EsSysadminAsync(string cadenaMaster);
    Task<EstadoBase> EstadoBaseAsync(string cadenaMaster,string nombreBase);
    /// <summary>Archivo <c>.bak</c> con la base llena. Falla si no se respalda.</summary>
    Task<string> RespaldarAsync(string cadenaMaster,string nombreBase,string etiqueta);
    /// <summary>
    /// Runs against the application database, not master.
    /// </summary>
    Task MigrarAsync(string cadenaAppDb);
    /// <summary>Nombre del usuario protegido con contraseña real. <c>null</c> si no hay.</summary>
    Task<string?> UsuarioProtegidoAsync(string cadenaAppDb);
    /// <returns><c>false</c> si el usuario ya existía.</returns>
    Task<bool> SembrarUsuarioInicialAsync(string cadenaAppDb,string usuario,string password);
    /// <returns><c>null</c> si se cambió; si no, el motivo (por ejemplo, que no hay usuario protegido).</returns>
    Task<string?> RestablecerPasswordProtegidoAsync(string cadenaAppDb,string password);
    /// <summary>
    /// Irreversible. Call RespaldarAsync first if the data must survive. Needs the master string,
    /// because a database can't be dropped while connected to it.
    /// </summary>
    Task EliminarBaseAsync(string cadenaMaster,string nombreBase);
}
