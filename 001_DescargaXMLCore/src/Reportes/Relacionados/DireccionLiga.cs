namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>Dirección de una liga vista desde el documento: lo menciona o es mencionado por el otro.</summary>
public enum DireccionLiga
{
    Menciona,
    EsMencionadoPor
}
