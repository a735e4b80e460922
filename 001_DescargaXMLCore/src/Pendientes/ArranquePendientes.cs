using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

public static class ArranquePendientes
{
    /// <summary>
    /// Cada fuente por separado, sin <c>Ninguna</c> ni <c>Todas</c>.
    /// </summary>
    private static readonly FuentePendientes[] Individuales =
        Enum.GetValues<FuentePendientes>().Where(f => f != FuentePendientes.Ninguna && f != FuentePendientes.Todas).ToArray();

    /// <summary>
    /// Las fuentes individuales que no aparecen entre las evaluadas.
    /// </summary>
    public static FuentePendientes FuentesSinEvaluar(IEnumerable<FuentePendientes> evaluadas)
    {
        var hechas = evaluadas.ToHashSet();
        var sinEvaluar = FuentePendientes.Ninguna;
        foreach (var f in Individuales)
            if (!hechas.Contains(f)) sinEvaluar |= f;
        return sinEvaluar;
    }

    public static FuentePendientes FuentesSinEvaluar(IEnumerable<FuentePendientes> evaluadas,
        bool lecturaV9Pendiente, bool lecturaV18Pendiente = false)
    {
        var fuentes = FuentesSinEvaluar(evaluadas);
        // A pending V9 read (EsAnticipo) keeps Anticipos out of the result, and a pending V18 read
        // (the concepts) keeps Ieps out, even when those sources were not evaluated.
        if (lecturaV9Pendiente) fuentes &= ~FuentePendientes.Anticipos;
        if (lecturaV18Pendiente) fuentes &= ~FuentePendientes.Ieps;
        return fuentes;
    }
}
