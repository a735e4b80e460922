namespace DescargaXML.Instalador.Pasos;

/// <summary>Dónde queda la herramienta de certificados HTTPS en el servidor.</summary>
public sealed record UbicacionesCertificados(string Carpeta)
{
    public static readonly UbicacionesCertificados Defecto = new(@"C:\Program Files\PelterioControlAgent\Certificados");
}
