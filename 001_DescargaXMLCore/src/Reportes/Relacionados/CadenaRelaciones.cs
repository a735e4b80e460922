#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Arma la cadena de ligas alrededor de una factura.
/// </summary>
/// <remarks>
/// <para>
/// El trabajo duro es el de las k-capas: desde la factura saco sus ligas, de ellas los
/// UUID por explorar, y a cada ronda vuelvo a consultar la tabla hasta que no aparece
/// ninguno nuevo. La consulta es un delegado para no saber de SQL aquí.
/// </para>
/// <para>
/// En cada ronda reviso las ligas devueltas y solo abro camino por las que conectan la
/// capa actual con UUID aún no visitados. Las ligas cuyas dos puntas ya están en la
/// cadena se anotan como enlace entre ambos documentos sin abrir ronda.
/// </para>
/// </remarks>
public static class CadenaRelaciones
{
    /// <summary>Niveles máximos a recorrer.</summary>
    public const int MaxNiveles = 10;

    /// <summary>Documentos máximos en la cadena completa.</summary>
    public const int MaxDocumentos = 300;

    /// <summary>
    /// Cadena alrededor de la partida.
    /// </summary>
    /// <param name="buscar">
    /// Ligas e info de un conjunto de UUID. Los cortes se aplican aquí, no al buscar: la
    /// intersección de la capa siguiente necesita todos los respondientes.
    /// </param>
    public static async Task<ResultadoCadena> ArmarAsync(
        DatosCfdiCadena partida,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<LoteLigas>> buscar,
        CancellationToken ct,
        int maxNiveles = MaxNiveles,
        int maxDocumentos = MaxDocumentos)
    {
        var comparador = StringComparer.OrdinalIgnoreCase;
        var datos = new Dictionary<string, DatosCfdiCadena>(comparador) { [partida.Uuid] = partida };
        var visitados = new HashSet<string>(comparador) { partida.Uuid };
        var niveles = new List<NivelCadena>();
        var actual = new List<string> { partida.Uuid };
        var total = 0;
        var truncada = false;

        // UUID → las ligas en que aparece. Crece con cada ronda para poder contar el enlace.
        var ligasDe = new Dictionary<string, List<LigaCadena>>(comparador);

        // Each pass is one round. The whole current layer is queried in a single call.
        while (actual.Count > 0)
        {
            var lote = await buscar(actual, ct);

            foreach (var cfdi in lote.Cfdis)
            {
                // TryAdd keeps the first data seen for a UUID, so the partida's own data is never
                // replaced.
                datos.TryAdd(cfdi.Uuid, cfdi);
            }

            // The UUID sets compare case-insensitively, so the same UUID in different letter case
            // is one document.
            var conjunto = new HashSet<string>(actual, comparador);
            var nuevos = new Dictionary<string, List<LigaCadena>>(comparador);

            foreach (var liga in lote.Ligas)
            {
                var estaContenedor = conjunto.Contains(liga.UuidContenedor);
                var estaRelacionado = conjunto.Contains(liga.UuidRelacionado);
                var conjuntoCompleto = estaContenedor && estaRelacionado;
                var autoRelacion = string.Equals(
                    liga.UuidContenedor,
                    liga.UuidRelacionado,
                    StringComparison.OrdinalIgnoreCase);

                // Las dos puntas ya están a la vista: es un enlace entre documentos que ya
                // tengo, no camino hacia otros. Contarlo como liga de ambos y no abrir ronda.
                if (conjuntoCompleto && !autoRelacion &&
                    ligasDe.TryGetValue(liga.UuidContenedor, out var dePadre) &&
                    ligasDe.TryGetValue(liga.UuidRelacionado, out var deHijo))
                {
                    dePadre.Add(Liga(liga, liga.UuidRelacionado, DireccionLiga.Menciona, datos));
                    deHijo.Add(Liga(liga, liga.UuidContenedor, DireccionLiga.EsMencionadoPor, datos));
                    continue;
                }

                // Lado contenedor conocido: el relacionado me mira por detrás.
                if (estaContenedor && !visitados.Contains(liga.UuidRelacionado))
                {
                    // A new UUID reached from several documents in this layer collects all of
                    // those links.
                    Anotar(nuevos, liga.UuidRelacionado, Liga(liga, liga.UuidContenedor, DireccionLiga.EsMencionadoPor, datos));
                }

                // Lado relacionado conocido: el contenedor me va delante.
                if (estaRelacionado && !visitados.Contains(liga.UuidContenedor))
                {
                    Anotar(nuevos, liga.UuidContenedor, Liga(liga, liga.UuidRelacionado, DireccionLiga.Menciona, datos));
                }
            }

            // No unvisited neighbours means the chain ended naturally, and it is not marked as
            // truncated.
            if (nuevos.Count == 0)
            {
                break;
            }

            // Una ronda llena jamás dejaría asomar la siguiente capa.
            if (niveles.Count == maxNiveles || total == maxDocumentos)
            {
                truncada = true;
                break;
            }

            var numero = niveles.Count + 1;

            // Primero los que tienen comprobante, del más antiguo al más reciente; los que
            // no lo tienen van al final. El UUID desempata para un orden estable.
            var documentos = nuevos
                .Select(p =>
                {
                    var ligasQueMencionan = p.Value;

                    // Sus ligas le sirven al siguiente nivel para saber de quién cuelga.
                    ligasDe[p.Key] = ligasQueMencionan;
                    return new DocumentoCadena(
                        numero,
                        p.Key,
                        datos.GetValueOrDefault(p.Key),
                        ligasQueMencionan);
                })
                .OrderBy(d => d.Cfdi is null)
                .ThenBy(d => d.Cfdi?.FechaOrden)
                .ThenBy(d => d.Uuid, comparador)
                .ToList();

            // Keeps the head of the order above. With total 290, 15 new documents and a cap of
            // 300, only the first 10 stay.
            if (total + documentos.Count > maxDocumentos)
            {
                documentos = [.. documentos.Take(maxDocumentos - total)];
                truncada = true;

                // Los que quedan sin vista no deben figurar como mencionados en la otra punta.
                var sobrevivientes = documentos.Select(d => d.Uuid).ToHashSet(comparador);

                foreach (var descartado in ligasDe.Keys.ToList())
                {
                    if (!sobrevivientes.Contains(descartado))
                    {
                        ligasDe.Remove(descartado);
                    }
                }
            }

            niveles.Add(new NivelCadena(numero, documentos));
            total += documentos.Count;

            foreach (var documento in documentos)
            {
                // Marking them visited stops later rounds from reopening them as new.
                visitados.Add(documento.Uuid);
            }

            // The trimmed layer is not explored further. Its neighbours would fall beyond the cap
            // anyway.
            if (truncada)
            {
                break;
            }

            // Only the documents kept at this level become the next query set.
            actual = [.. documentos.Select(d => d.Uuid)];
        }

        return new ResultadoCadena(partida, niveles, truncada);
    }

    /// <summary>
    /// Nombre mostrado por un folio. Serie-folio cuando el CFDI está a la vista; si no, el
    /// inicio del UUID.
    /// </summary>
    public static string Etiqueta(DatosCfdiCadena? cfdi, string uuid) =>
        cfdi is { SerieFolio.Length: > 0 }
            ? cfdi.SerieFolio
            : uuid[..Math.Min(8, uuid.Length)] + "…";

    private static void Anotar(
        Dictionary<string, List<LigaCadena>> nuevos,
        string uuid,
        LigaCadena liga)
    {
        // The list is created on a UUID's first mention and appended to after that.
        if (!nuevos.TryGetValue(uuid, out var ligas))
        {
            nuevos[uuid] = ligas = [];
        }

        ligas.Add(liga);
    }

    private static LigaCadena Liga(
        LigaCruda liga,
        string uuidOtro,
        DireccionLiga direccion,
        Dictionary<string, DatosCfdiCadena> datos) =>
        new(
            uuidOtro,
            Etiqueta(datos.GetValueOrDefault(uuidOtro), uuidOtro),
            direccion,
            liga.Origen,
            liga.TipoRelacion,
            liga.NumParcialidad,
            liga.ImportePagado,
            liga.MonedaDocumento,
            liga.SaldoAnterior,
            liga.SaldoInsoluto,
            liga.FechaPago);
}
