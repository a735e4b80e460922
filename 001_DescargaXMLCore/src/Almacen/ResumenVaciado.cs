namespace DescargaXML.Core.Almacen;

/// <summary>Estado del vaciado de XML para la pantalla de Ajustes.</summary>
public sealed record ResumenVaciado(int XmlBorrados, int XmlConservados, int Fallidos, int Vueltas, bool Terminado);
