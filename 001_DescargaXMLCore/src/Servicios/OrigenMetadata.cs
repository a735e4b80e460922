namespace DescargaXML.Core.Servicios;

/// <summary>De dónde llegó una Metadata: del web service del SAT o de un archivo que subió el usuario.</summary>
public sealed record OrigenMetadata(string Nombre)
{
    public static OrigenMetadata WebService { get; } = new("Web service del SAT");

    public static OrigenMetadata ArchivoManual { get; } = new("Archivo manual");
}
