namespace DescargaXML.Core.Mcp;

/// <summary>Nombres que la bitácora anota cuando la petición se para en la puerta de /mcp, no en una herramienta.</summary>
public static class HerramientaBitacoraMcp
{
    public const string RechazoLicencia = "puerta:licencia";
    public const string RechazoPlataforma = "puerta:plataforma";
    public const string RechazoPermiso = "puerta:permiso";
}
