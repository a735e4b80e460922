using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Dominio;

/// <summary>
/// La decisión de un CFDI de importación —sus pedimentos y su destino de IVA.
/// Una fila por CFDI; el alcance con que se aplica el destino va en
/// <see cref="AnioAplicacion"/> y <see cref="MesAplicacion"/>.
/// </summary>
public class DecisionIvaPedimento
{
    /// <summary>
    /// How ConceptosExcluidos round-trips. Reading " 3,x,1,,-2,3" gives {1, 3}: "x" becomes 0 and
    /// is dropped along with -2, and the repeat merges. Writing [3, 1, 3] stores "1,3", and an
    /// empty list stores "", which EsPorOmision counts as no exclusions. Non-positive numbers are
    /// written but dropped on read.
    /// </summary>
    public int Id { get; set; }

    public int CfdiId { get; set; }
    public CfdiDescargado Cfdi { get; set; } = null!;

    /// <summary>El año del alcance.</summary>
    public int? AnioAplicacion { get; set; }

    /// <summary>El mes del alcance, de 1 a 12; nulo junto con <see cref="AnioAplicacion"/>.</summary>
    public int? MesAplicacion { get; set; }

    /// <summary>El destino de IVA; nulo mientras sólo se guardan pedimentos.</summary>
    public DestinoIva? Destino { get; set; }

    /// <summary>Sólo con <see cref="DestinoIva.Parcial"/>.</summary>
    public decimal? Porcentaje { get; set; }

    /// <summary>
    /// Los renglones (<c>NumConcepto</c>) excluidos, separados por coma.
    /// </summary>
    public string ConceptosExcluidos { get; set; } = "";

    public int? ModificadoPorId { get; set; }
    public DateTime ModificadoUtc { get; set; }

    /// <summary>Los renglones excluidos, sin repetir; vacío si no queda ninguno.</summary>
    public IReadOnlySet<int> Excluidos() =>
        ConceptosExcluidos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : 0)
            .Where(n => n > 0)
            .ToHashSet();

    /// <summary>Guarda los renglones ordenados y sin repetir.</summary>
    public void FijarExcluidos(IEnumerable<int> nums) =>
        ConceptosExcluidos = string.Join(",", nums.Distinct().OrderBy(n => n));

    /// <summary>Sin renglones excluidos, sin alcance, sin destino y sin porcentaje.</summary>
    public bool EsPorOmision =>
        ConceptosExcluidos.Length == 0
        && AnioAplicacion is null
        && MesAplicacion is null
        && Destino is null
        && Porcentaje is null;
}
