namespace DescargaXML.Dalriren;

/// <summary>
/// Guid de sesión DALRIREN, compartido y renovable. El guid se adquiere con el método
/// Login; tras invalidarlo se vuelve a autenticar en la siguiente petición.
/// Los accesos simultáneos se serializan para que solo se renueve una vez.
/// </summary>
public interface IDalrirenSession
{
    Task<string> ObtenerGuidAsync(CancellationToken ct);

    /// <summary>
    /// After this, the next ObtenerGuidAsync call logs in again to obtain a new guid.
    /// </summary>
    void Invalidar();
}
