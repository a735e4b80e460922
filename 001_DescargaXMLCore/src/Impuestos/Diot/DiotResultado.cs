namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>Qué rubro de la DIOT queda</summary>
public enum RubroDiot
{
    /// <summary>
    /// Norte 0 and Sur 1, unlike RegionTasa8, which starts at 1.
    /// </summary>
    Norte = 0,
    Sur = 1,
    Tasa16 = 2,
    ImportacionBienes16 = 3
}

/// <summary>Cómo quedó la lectura de la contabilidad para la DIOT</summary>
public enum EstadoContableDiot
{
    Leida = 0,
    SinBase = 1,
    Error = 2
}
