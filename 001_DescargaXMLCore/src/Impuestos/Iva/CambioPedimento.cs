using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// El ajuste que el usuario hace en la pantalla a una partida sacada de un
/// aviso de pedimento.
/// <para>
/// Los nullable son a posta: un valor vacío significa que el usuario no lo
/// tocó, no que lo puso en cero.
/// </para>
/// </summary>
public sealed record CambioPedimento(
    bool? Incluir = null,
    DestinoIva? Destino = null,
    decimal? Porcentaje = null);

/// <summary>
/// Un concepto de un CFDI que el usuario eligió, identificado por el CFDI y
/// el número de concepto.
/// </summary>
public sealed record ConceptoElegido(int CfdiId, int NumConcepto);

/// <summary>
/// Un pedimento cuyo IVA se aplica en un mes distinto al de su fecha.
/// </summary>
public sealed record PedimentoEnOtroMes(
    int CfdiId,
    string Uuid,
    DateTime Fecha,
    int AnioAplicacion,
    int MesAplicacion,
    decimal Iva);
