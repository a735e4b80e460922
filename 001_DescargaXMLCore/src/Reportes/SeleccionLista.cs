/*
 * Holds a filter over one dimension in one of four modes, with the stored values trimmed,
 * uppercased and deduplicated. The factories Incluir, Excluir and De turn an empty value list into
 * the shared Todas or Ninguna instances. As a result, the Incluir and Excluir modes always carry
 * at least one value. Coincide tests a single value against the mode, and Filtrar removes values
 * that no longer pass a validity check.
 */
using System.Linq;

namespace DescargaXML.Core.Reportes;

/// <summary>Selección de valores dentro de una dimensión: todos, ninguno, los incluidos o todos menos los excluidos.</summary>
public sealed record SeleccionLista
{
    /// <summary>
    /// In De, an included value of "-" forces Ninguna, whatever else is listed.
    /// </summary>
    public const string ValorNinguna = "-";
    /// <summary>
    /// Coincide maps a null or blank value to this marker, so listing "SIN" selects items that have
    /// no value.
    /// </summary>
    public const string ValorSin = "SIN";

    public static SeleccionLista Todas { get; } = new(ModoSeleccion.Todas, []);
    public static SeleccionLista Ninguna { get; } = new(ModoSeleccion.Ninguna, []);

    private readonly ModoSeleccion modo;
    private readonly IReadOnlyList<string> valores;

    /// <summary>
    /// Private, so values always arrive through Normalizar or from an already normalized list.
    /// </summary>
    private SeleccionLista(ModoSeleccion modo, IReadOnlyList<string> valores)
    {
        this.modo = modo;
        this.valores = valores;
    }

    public ModoSeleccion Modo => modo;
    public IReadOnlyList<string> Valores => valores;
    public bool EsTodas => Modo == ModoSeleccion.Todas;
    public bool EsNinguna => Modo == ModoSeleccion.Ninguna;

    public static SeleccionLista Incluir(IEnumerable<string> valores)
    {
        var limpios = Normalizar(valores);
        // Including nothing selects nothing.
        return limpios.Count == 0 ? Ninguna : new SeleccionLista(ModoSeleccion.Incluir, limpios);
    }

    public static SeleccionLista Excluir(IEnumerable<string> valores)
    {
        var limpios = Normalizar(valores);
        // Excluding nothing selects everything.
        return limpios.Count == 0 ? Todas : new SeleccionLista(ModoSeleccion.Excluir, limpios);
    }

    /// <summary>Reconstruye una selección a partir de la lista de incluidos y de excluidos de una URL o de un borrador guardado.</summary>
    public static SeleccionLista De(IEnumerable<string> incluidas, IEnumerable<string> excluidas)
    {
        var inc = Normalizar(incluidas ?? []);
        var exc = Normalizar(excluidas ?? []);
        // For example, the included values ["a", "-"] yield Ninguna.
        if (inc.Contains(ValorNinguna))
            return Ninguna;
        if (inc.Count > 0)
            return Incluir(inc.Where(x => !exc.Contains(x)));
        return exc.Count == 0 ? Todas : new SeleccionLista(ModoSeleccion.Excluir, exc);
    }

    public bool Coincide(string? valor)
    {
        // The value is normalized the same way as the stored values, so " abc " matches "ABC".
        var normalizado = string.IsNullOrWhiteSpace(valor) ? ValorSin : valor.Trim().ToUpperInvariant();
        return Modo switch
        {
            ModoSeleccion.Todas => true,
            ModoSeleccion.Ninguna => false,
            ModoSeleccion.Incluir => Valores.Contains(normalizado),
            _ => !Valores.Contains(normalizado)
        };
    }

    /// <summary>Descarta los valores que ya no existen en la BD, para no dejar filtros fantasma.</summary>
    public SeleccionLista Filtrar(Func<string, bool> valido)
    {
        if (Modo is ModoSeleccion.Todas or ModoSeleccion.Ninguna)
            return this;
        var conservados = Valores.Where(valido).ToList();
        // When every value is discarded, both Incluir and Excluir fall back to Todas.
        if (conservados.Count == 0)
            return Todas;
        return Modo == ModoSeleccion.Incluir
            ? new SeleccionLista(ModoSeleccion.Incluir, conservados)
            : new SeleccionLista(ModoSeleccion.Excluir, conservados);
    }

    private static List<string> Normalizar(IEnumerable<string> valores)
        => valores.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim().ToUpperInvariant()).Distinct().ToList();
}
