namespace DescargaXML.Core.Servicios;

/// <summary>Qué le pasa a una entidad de la empresa cuando se elimina la empresa.</summary>
public enum AccionEliminacion
{
    Borra,
    Desvincula,
    Conserva
}
