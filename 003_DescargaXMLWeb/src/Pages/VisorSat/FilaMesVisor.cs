using DescargaXML.Core.VisorSat;

namespace DescargaXML.Web.Pages.VisorSat;

/// <summary>Un mes de la tabla del visor con su resumen por tipo de comprobante.</summary>
public sealed record FilaMesVisor(int Mes, IReadOnlyDictionary<string, ResumenFacturasMes> PorTipo);
