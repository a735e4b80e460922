namespace DescargaXML.Instalador.Infraestructura;

/// <summary>Lo que se encuentra en SQL Server con el nombre de base elegido.</summary>
public enum EstadoBase
{
    /// <summary>
    /// This is the zero value, so a default EstadoBase reads as NoExiste.
    /// </summary>
    NoExiste,
    Vacia,
    DeXmlAgent,
    Ajena
}
