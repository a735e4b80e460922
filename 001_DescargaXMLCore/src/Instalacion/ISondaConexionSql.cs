namespace DescargaXML.Core.Instalacion;

/// <summary>Prueba la conexión contra los servidores SQL con las cadenas que el instalador grabaría</summary>
public interface ISondaConexionSql
{
    /// <summary>Prueba las conexiones y devuelve un mensaje con el resultado</summary>
    Task<string> ProbarAsync(ConexionesSql conexiones, CancellationToken ct);
}
