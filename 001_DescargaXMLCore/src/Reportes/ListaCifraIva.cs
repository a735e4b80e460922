/*
 * Holds one CifraIva with its CFDI items and summarizes them by GrupoItemCifra. Total counts and
 * sums one group, and the four properties below call it; Filtrar and Cantidad pick items by
 * EstadoListaCifra, returning every item for any other state.
 */
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Reportes;

public sealed record TotalGrupoCifra(int Cantidad, decimal Importe);

public sealed record ListaCifraIva(CifraIva Cifra, IReadOnlyList<ItemListaCifra> Items)
{
    /// <summary>
    /// A null Importe adds zero but the item still counts; an empty group gives (0, 0).
    /// </summary>
    public TotalGrupoCifra Total(GrupoItemCifra grupo) =>
        new(Items.Count(i => i.Grupo == grupo), Items.Where(i => i.Grupo == grupo).Sum(i => i.Importe ?? 0m));
    /// <summary>
    /// Each read rescans Items; nothing is cached.
    /// </summary>
    public TotalGrupoCifra Suman => Total(GrupoItemCifra.Suma);
    public TotalGrupoCifra Excluidos => Total(GrupoItemCifra.Excluido);
    public TotalGrupoCifra NoSuman => Total(GrupoItemCifra.NoSuma);
    public TotalGrupoCifra Cancelados => Total(GrupoItemCifra.Cancelado);

    /// <summary>
    /// Cantidad de CFDIs que constituyen una casilla. Delega en <see cref="Filtrar"/>.
    /// </summary>
    public int Cantidad(EstadoListaCifra estado) => Filtrar(estado).Count;

    /// <summary>Items del drill-down de una celda, filtrados por grupo.</summary>
    public IReadOnlyList<ItemListaCifra> Filtrar(EstadoListaCifra estado) => estado switch
    {
        EstadoListaCifra.Suman => Items.Where(i => i.Grupo == GrupoItemCifra.Suma).ToList(),
        EstadoListaCifra.Excluidos => Items.Where(i => i.Grupo == GrupoItemCifra.Excluido).ToList(),
        EstadoListaCifra.NoSuman => Items.Where(i => i.Grupo == GrupoItemCifra.NoSuma).ToList(),
        EstadoListaCifra.Cancelados => Items.Where(i => i.Grupo == GrupoItemCifra.Cancelado).ToList(),
        _ => Items,
    };
}
