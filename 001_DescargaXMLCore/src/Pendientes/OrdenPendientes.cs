namespace DescargaXML.Core.Pendientes;

/// <summary>
/// El orden de la lista de pendientes. Sin orden elegido (o con uno desconocido) va por urgencia:
/// severidad de mayor a menor, lo que vence antes (sin vencimiento al final) y lo más antiguo.
/// </summary>
public static class OrdenPendientes
{
    private static readonly string[] Columnas =
        ["empresa", "tipo", "severidad", "vencimiento", "periodo", "responsable", "detectado", "horas"];

    /// <summary>La columna de orden en su forma canónica; null si no es una columna conocida.</summary>
    public static string? Normalizar(string? orden)
        => Columnas.FirstOrDefault(c => string.Equals(c, orden?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<TarjetaPendiente> Aplicar(IEnumerable<TarjetaPendiente> tarjetas, string? orden, bool descendente)
    {
        var columna = Normalizar(orden);
        if (columna is null)
            return Urgencia(tarjetas).ToList();

        IOrderedEnumerable<TarjetaPendiente> Por<T>(Func<TarjetaPendiente, T> clave, IComparer<T>? comparador = null)
            => descendente ? tarjetas.OrderByDescending(clave, comparador) : tarjetas.OrderBy(clave, comparador);

        var ordenadas = columna switch
        {
            "empresa" => Por(t => t.RazonSocial, StringComparer.CurrentCultureIgnoreCase),
            "tipo" => Por(t => t.Tipo.ToString(), StringComparer.Ordinal),
            "severidad" => Por(t => t.Severidad),
            "vencimiento" => Por(t => t.Vencimiento ?? DateOnly.MaxValue),
            "periodo" => Por(t => (t.Ejercicio ?? 0) * 100 + (t.Periodo ?? 0)),
            "responsable" => Por(t => t.Responsable ?? "", StringComparer.CurrentCultureIgnoreCase),
            "horas" => Por(t => t.Horas),
            _ => Por(t => t.PrimeraVezUtc),
        };
        // Empates: por urgencia y, al final, por Id, para que el orden no cambie entre lecturas.
        return ordenadas
            .ThenByDescending(t => t.Severidad)
            .ThenBy(t => t.Vencimiento ?? DateOnly.MaxValue)
            .ThenBy(t => t.PrimeraVezUtc)
            .ThenBy(t => t.Id)
            .ToList();
    }

    /// <summary>Las tarjetas agrupadas por su columna del tablero; dentro de cada grupo se conserva el orden recibido.</summary>
    public static IReadOnlyList<GrupoClasificacion> PorClasificacion(IEnumerable<TarjetaPendiente> tarjetas)
        => tarjetas
            .GroupBy(t => ConsultaPendientes.Columna(t.Tipo))
            .OrderBy(g => g.Key)
            .Select(g => new GrupoClasificacion(g.Key, ConsultaPendientes.Titulo(g.Key), g.ToList()))
            .ToList();

    private static IEnumerable<TarjetaPendiente> Urgencia(IEnumerable<TarjetaPendiente> t)
        => t.OrderByDescending(x => x.Severidad)
            .ThenBy(x => x.Vencimiento ?? DateOnly.MaxValue)
            .ThenBy(x => x.PrimeraVezUtc)
            .ThenBy(x => x.Id);
}
