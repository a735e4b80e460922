namespace DescargaXML.Web.Pages;

// El corazón de "Filtros (2 activos)".
public sealed record BotonPlegableModel(
    string Destino,
    int Activos,
    bool Abierto,
    string Texto = "Filtros",
    string Icono = "funnel")
{
    // Sin filtros activos se queda el nombre a pelo.
    public string Etiqueta => Activos switch
    {
        <= 0 => Texto,
        1 => $"{Texto} (1 activo)",
        _ => $"{Texto} ({Activos} activos)"
    };
}
