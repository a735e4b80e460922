namespace DescargaXML.Core.BuzonTributario;

/// <summary>Revisa el buzón tributario con una e.firma y regresa lo que hay</summary>
public interface IClienteBuzonTributario
{
    /// <summary>Entra al buzón y se lleva lo que haya</summary>
    Task<ResultadoBuzon> RevisarAsync(Servicios.CredencialesEfirma credenciales, string rfc, ConsultaBuzon consulta, CancellationToken ct);
}
