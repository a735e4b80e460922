namespace DescargaXML.Core.Reportes;

/// <summary>Modo de una <see cref="SeleccionLista"/>.</summary>
public enum ModoSeleccion
{
    Todas,
    Ninguna,
    Incluir,
    Excluir
}
