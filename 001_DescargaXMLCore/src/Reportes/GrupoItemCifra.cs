namespace DescargaXML.Core.Reportes;

/// <summary>Grupo de un CFDI en la lista de una cifra de IVA.</summary>
public enum GrupoItemCifra
{
    Suma,
    Excluido,
    NoSuma,
    Cancelado,

    /// <summary>Un CFDI cuyos conceptos no se conocen; no entra en los cambios en lote.</summary>
    SinConceptosConocidos
}
