namespace DescargaXML.Core.Reportes;

/// <summary>Grupo de la lista de una cifra de IVA que se quiere ver.</summary>
public enum EstadoListaCifra
{
    Suman,
    Excluidos,
    NoSuman,
    Cancelados
}
