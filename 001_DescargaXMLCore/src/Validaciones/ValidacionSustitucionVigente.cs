/*
 * For each CFDI, finds relations of origin Relacionado with type 04 and deduplicates their UUIDs
 * ignoring case. It keeps those that ctx.PorUuid holds and that are not cancelled, then reports
 * them in a single finding with one related-document entry each.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Un CFDI sustituye a otro que sigue vigente.</summary>
public sealed class ValidacionSustitucionVigente : ValidacionCfdi
{
    public override string Clave => "sustitucion-vigente";
    public override string Nombre => "Sustitución (04) con ambos CFDI vigentes";
    public override string Descripcion => "CFDI que sustituye a otro que sigue vigente";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var c in Vigentes(ctx))
        {
            // Only Relacionado-origin relations are read, so the link comes from the substituting
            // CFDI's side; a replaced UUID absent from PorUuid is dropped because its status
            // cannot be read, and a cancelled one is not reported.
            var sustituidos = c.Relaciones
                .Where(r => r.Origen == OrigenRelacion.Relacionado && Es(r.TipoRelacion, "04"))
                .Select(r => r.UuidRelacionado).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(u => ctx.PorUuid.TryGetValue(u, out var viejo) && !viejo.EsCancelado)
                .ToList();
            if (sustituidos.Count > 0)
                yield return Hallazgo(c, string.Join("; ",
                    sustituidos.Select(u => "Sustituye al CFDI " + Corto(u) + ", que sigue vigente")),
                    sustituidos.Select(u => DocumentosRelacionados.Relacionado(ctx, u, "CFDI sustituido (sigue vigente)")));
        }
    }
}
