namespace DescargaXML.Core.Validaciones;

/// <summary>Qué significa un hallazgo: un error del CFDI o un gasto no deducible.</summary>
public enum AvisoValidacion
{
    Error,
    NoDeducible
}
