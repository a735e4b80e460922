namespace DescargaXML.Core.Mcp;

/// <summary>
/// Lo que contestó el portal a una petición desde una IA: el documento del mes, la espera que
/// falta o el intento encolado.
/// </summary>
public sealed class PeticionPortalMcp
{
    public PeticionPortalMcp(ResultadoPeticionPortalMcp resultado, string? mensaje,
        DocumentoDelMesMcp? delMes = null, DateTime? ultimaPeticionUtc = null,
        DateTime? proximaPeticionPosibleUtc = null, int? intentoId = null)
    {
        Resultado = resultado;
        Mensaje = mensaje;
        DelMes = delMes;
        UltimaPeticionUtc = ultimaPeticionUtc;
        PuedePedirDesdeUtc = proximaPeticionPosibleUtc;
        IntentoId = intentoId;
    }

    public ResultadoPeticionPortalMcp Resultado { get; }
    public string? Mensaje { get; }
    public DocumentoDelMesMcp? DelMes { get; }
    public DateTime? UltimaPeticionUtc { get; }
    public DateTime? PuedePedirDesdeUtc { get; }
    public int? IntentoId { get; }
}
