namespace DescargaXML.Core.Almacen;

/// <summary>
/// Resultado del retiro de bloques PDF del almacén.
/// </summary>
public sealed record ResumenRetiro(
    int PdfEscritos,
    int PdfRepuestos,
    int Vaciados,
    int ColumnasEliminadas,
    int Fallidos,
    int Vueltas,
    bool Terminado);
