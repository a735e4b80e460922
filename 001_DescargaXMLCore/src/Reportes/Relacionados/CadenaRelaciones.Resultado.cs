using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>Un nivel es un conjunto de documentos: uno solo el comprobante, muchos cuando hay pagos o siblings.</summary>
public sealed record NivelCadena(int Numero, IReadOnlyList<DocumentoCadena> Documentos);

/// <summary>
/// TotalDocumentos adds up the documents of every level; the starting document stays apart in
/// Partida.
/// </summary>
public sealed record ResultadoCadena(
    DatosCfdiCadena Partida,
    IReadOnlyList<NivelCadena> Niveles,
    bool Truncada)
{
    /// <summary>Documentos, sin contar la partida.</summary>
    public int TotalDocumentos => Niveles.Sum(n => n.Documentos.Count);
}
