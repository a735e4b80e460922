using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>Arma el resumen de avisos por usuario.</summary>
public sealed class ArmadorResumenAvisos
{
    private readonly AppDbContext db;

    /// <summary>Corte de renglones por sección; el total conserva el conteo completo.</summary>
    public const int Tope = 50;

    /// <summary>Por cliente en el impacto al responsable.</summary>
    public const int PorClienteSinResponsable = 3;

    public ArmadorResumenAvisos(AppDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Most severe first; rows without a due date sort last; PendienteId breaks ties so the order
    /// is stable.
    /// </summary>
    private static IEnumerable<RenglonAviso> Ordenar(IEnumerable<RenglonAviso> r) =>
        r.OrderByDescending(x => x.Severidad)
            .ThenBy(x => x.Vencimiento ?? DateOnly.MaxValue)
            .ThenBy(x => x.RazonSocial, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.PendienteId);

    private static SeccionAviso Plana(string clave, string titulo, IEnumerable<RenglonAviso> r)
    {
        // Count is taken before trimming: 120 rows give total 120 with 50 shown.
        var toda = Ordenar(r).ToList();
        return new SeccionAviso(clave, titulo, toda.Count, toda.Take(Tope).ToList(), Array.Empty<GrupoAviso>());
    }

    private static SeccionAviso Agrupada(string clave, string titulo, int total, List<GrupoAviso> grupos)
    {
        // One budget is shared across groups: groups of 30 and 30 keep 30 and 20, and later groups
        // are dropped.
        var resto = Tope;
        var salida = new List<GrupoAviso>();
        foreach (var g in grupos)
        {
            if (resto <= 0) break;
            var toma = g.Renglones.Take(resto).ToList();
            resto -= toma.Count;
            salida.Add(g with { Renglones = toma });
        }
        return new SeccionAviso(clave, titulo, total, Array.Empty<RenglonAviso>(), salida);
    }

    private sealed record Fila(int Id, int EmpresaId, string Razon, string Rfc, string Titulo, string Motivo,
        SeveridadPendiente Severidad, DateOnly? Vencimiento, DateTime PrimeraVezUtc, int? Ejercicio, int? Periodo, int? ResponsableId);
}
