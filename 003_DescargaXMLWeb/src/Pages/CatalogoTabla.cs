using DescargaXML.Core.Servicios;

namespace DescargaXML.Web.Pages;

/// <summary>Columna de una tabla: clave, encabezado, clase de la celda y si es numerica.</summary>
public sealed record ColumnaTabla(
    string Clave,
    string Encabezado,
    string ClaseCelda,
    bool Numerica = false);

/// <summary>
/// Lado WEB del catalogo de vistas de las tablas, aparte de las columnas. Aqui vive todo
/// lo que mira a reportes/presentacion: a que informe aplica, que vistas tiene, y por que
/// columnas no manda el usuario.
/// <para>
/// El nucleo (<c>IPreferenciasVistas</c>) no se entera de ninguna de estas tres cosas.
/// Recibe el resultado ya resuelto y se limita a guardarlo y devolverlo.
/// </para>
/// </summary>
public sealed record VistaTabla(
    string Clave,
    string Nombre,
    IReadOnlyList<string> Columnas);

/// <summary>Conjunto resuelto que se pinta: las columnas en su orden y si el usuario lo ajusto.</summary>
public sealed record ColumnasVisibles(
    VistaTabla Vista,
    IReadOnlyList<ColumnaTabla> Columnas,
    bool Ajustada)
{
    public IReadOnlyList<string> Claves => Columnas.Select(c => c.Clave).ToList();

    public bool Muestra(string clave) => Columnas.Any(c => c.Clave == clave);
}

/// <param name="noConfigurables">
/// Claves de columna que NO manda el usuario: no se pueden ni quitar ni poner. Se pueden omitir
/// porque hay tablas que no tienen columnas de ese tipo.
/// </param>
public sealed class CatalogoTabla(
    string pagina,
    IReadOnlyList<ColumnaTabla> columnas,
    IReadOnlyList<VistaTabla> vistas,
    IReadOnlyCollection<string>? noConfigurables = null)
{
    public string Pagina { get; } = pagina;

    public IReadOnlyList<ColumnaTabla> Columnas { get; } = columnas;

    public IReadOnlyList<VistaTabla> Vistas { get; } = vistas;

    public IReadOnlySet<string> NoConfigurables { get; }
        = new HashSet<string>(noConfigurables ?? []);

    public bool ExisteVista(string clave) => Vistas.Any(v => v.Clave == clave);

    /// <summary>
    /// A null or unknown key falls back to the first view, so the catalog needs at least one view.
    /// </summary>
    public VistaTabla Vista(string? clave)
        => Vistas.FirstOrDefault(v => v.Clave == clave) ?? Vistas[0];

    public ColumnasVisibles Resolver(
        PreferenciaVista? pref,
        IEnumerable<string> automaticas,
        IEnumerable<string> retiradas,
        IEnumerable<string> vetadas)
    {
        VistaTabla vista = Vista(pref?.Vista);
        // Saved preferences cannot add or hide non-configurable columns. Only the automatic,
        // retired and vetoed lists affect them.
        List<string> extra = (pref?.Extra ?? [])
            .Where(k => !NoConfigurables.Contains(k)).ToList();
        List<string> ocultas = (pref?.Ocultas ?? [])
            .Where(k => !NoConfigurables.Contains(k)).ToList();

        // The order of these steps sets precedence. User hides beat view and extra columns,
        // automatic columns come back even if hidden, and retired or vetoed columns always go.
        // E.g. view {A,B}, extra {C}, hidden {A}, automatic {A}, vetoed {B} gives {A,C}.
        HashSet<string> claves = [.. vista.Columnas];
        claves.UnionWith(extra);
        claves.ExceptWith(ocultas);
        claves.UnionWith(automaticas);            // forzar
        claves.ExceptWith(retiradas);             // quitar
        claves.ExceptWith(vetadas);               // el dato no existe

        // Column keys must be unique, because ToDictionary throws on a duplicate.
        Dictionary<string, ColumnaTabla> porClave = Columnas.ToDictionary(c => c.Clave);
        List<string> orden = [];
        // no configurables que no estan en la vista, al principio
        orden.AddRange(Columnas.Select(c => c.Clave).Where(k =>
            NoConfigurables.Contains(k) && claves.Contains(k) && !vista.Columnas.Contains(k)));
        // Then view order, then any remaining visible column in catalog order. The Contains check
        // keeps each key once.
        orden.AddRange(vista.Columnas.Where(claves.Contains));
        orden.AddRange(Columnas.Select(c => c.Clave).Where(k => claves.Contains(k) && !orden.Contains(k)));

        // Keys with no catalog column, such as one from a view or from the automatic list, are
        // dropped here.
        List<ColumnaTabla> visibles = orden
            .Where(porClave.ContainsKey)
            .Distinct()
            .Select(k => porClave[k])
            .ToList();

        HashSet<string> conocidas = Columnas.Select(c => c.Clave).ToHashSet();
        // Stale preference keys that are no longer catalog columns do not mark the table as
        // adjusted.
        bool ajustada = extra.Any(conocidas.Contains) || ocultas.Any(conocidas.Contains);

        return new ColumnasVisibles(vista, visibles, ajustada);
    }

    /// <summary>
    /// Turns the checked boxes into differences from the view: keys checked outside it and keys
    /// unchecked inside it, both in catalog order. E.g. view {A,B}, checked {B,C} gives ([C],[A]).
    /// </summary>
    public (IReadOnlyList<string> marcadas, IReadOnlyList<string> desmarcadas) Ajustes(
        string? vista,
        IEnumerable<string> marcadas,
        IEnumerable<string> disponibles)
    {
        HashSet<string> conocidas = Columnas.Select(c => c.Clave).ToHashSet();
        // Unknown, non-configurable or unavailable keys are ignored on both sides.
        HashSet<string> posibles = disponibles
            .Where(k => conocidas.Contains(k) && !NoConfigurables.Contains(k)).ToHashSet();

        HashSet<string> marcadasSet = marcadas.Where(posibles.Contains).ToHashSet();
        HashSet<string> baseVista = Vista(vista).Columnas.Where(posibles.Contains).ToHashSet();

        return (
            Columnas.Select(c => c.Clave)
                .Where(k => marcadasSet.Contains(k) && !baseVista.Contains(k))
                .ToList(),
            Columnas.Select(c => c.Clave)
                .Where(k => baseVista.Contains(k) && !marcadasSet.Contains(k))
                .ToList());
    }
}

/// <summary>Catalogos de columnas de cada pagina.</summary>
public static class CatalogosTabla
{
    /// <summary>Catalogo de una pagina, o <c>null</c> si esa pagina no tiene columnas.</summary>
    public static CatalogoTabla? De(string pagina) => pagina switch
    {
        "Cfdis" => Cfdis.ColumnasHistorial.Catalogo,
        _ => null,
    };
}
