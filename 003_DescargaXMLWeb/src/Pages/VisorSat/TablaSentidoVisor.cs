using DescargaXML.Core.Dominio;
using DescargaXML.Core.VisorSat;

namespace DescargaXML.Web.Pages.VisorSat;

/// <summary>Las facturas de un sentido del visor: los tipos presentes, un renglón por mes, el total por tipo y el desglose.</summary>
public sealed record TablaSentidoVisor(
    SentidoVisor Sentido,
    IReadOnlyList<string> Tipos,
    IReadOnlyList<FilaMesVisor> Filas,
    IReadOnlyDictionary<string, ResumenFacturasMes> Total,
    IReadOnlyList<VisorFactura> Desglose);
