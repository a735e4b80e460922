using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Contabilizacion;

public sealed partial class PrecedentesContables
{
    /// <summary>
    /// CFDIs no cancelados de la empresa cuya contraparte es la de algún pendiente, con su sentido
    /// y contraparte resueltos contra el RFC de la empresa.
    /// </summary>
    private async Task<List<CandidatoCfdi>> CandidatosAsync(
        int empresaId, string rfcEmpresa, IReadOnlyList<Pendiente> pendientes, CancellationToken ct)
    {
        var contrapartes = pendientes.Select(p => p.Contraparte).Distinct(StringComparer.Ordinal).ToList();
        var filas = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && !c.EsCancelado
                && (contrapartes.Contains(c.RfcEmisor) || contrapartes.Contains(c.RfcReceptor)))
            .Select(c => new { c.Uuid, c.RfcEmisor, c.RfcReceptor, c.Fecha, c.TipoComprobante })
            .ToListAsync(ct);

        var buscadas = contrapartes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidatos = new List<CandidatoCfdi>();
        foreach (var f in filas)
        {
            var lado = Lado(f.RfcEmisor, f.RfcReceptor, rfcEmpresa);
            if (lado is null || !buscadas.Contains(lado.Value.Contraparte)) continue;
            candidatos.Add(new CandidatoCfdi(f.Uuid, lado.Value.Sentido, lado.Value.Contraparte, f.Fecha, f.TipoComprobante));
        }
        return candidatos;
    }

    /// <summary>
    /// RFCs parecidos de cada pendiente: otras contrapartes del mismo sentido y tipo cuyos CFDIs
    /// comparten claves de producto (ClaveProdServ) con el pendiente. El puntaje es la parte del
    /// importe de los conceptos del pendiente cuya clave aparece en el RFC; gana el mayor puntaje,
    /// luego el CFDI más reciente y luego el RFC. Entre todos los RFCs de un pendiente se llevan
    /// a lo más <see cref="MaximoParecidos"/> CFDIs, del más reciente al más antiguo.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<RfcParecidoCandidato>>> RankingParecidosAsync(
        int empresaId, string rfcEmpresa, IReadOnlyList<Pendiente> pendientes, CancellationToken ct)
    {
        var ranking = new Dictionary<string, IReadOnlyList<RfcParecidoCandidato>>(StringComparer.OrdinalIgnoreCase);
        if (pendientes.Count == 0) return ranking;

        // Los conceptos del pendiente salen de la base cuando no vienen cargados.
        var sinConceptos = pendientes.Where(p => p.Cfdi.Conceptos.Count == 0 && p.Cfdi.Id > 0)
            .Select(p => p.Cfdi.Id).Distinct().ToList();
        var leidos = sinConceptos.Count == 0
            ? []
            : await _db.CfdiConceptos.AsNoTracking()
                .Where(c => sinConceptos.Contains(c.CfdiDescargadoId))
                .ToListAsync(ct);
        var conceptosPorId = leidos.GroupBy(c => c.CfdiDescargadoId).ToDictionary(g => g.Key, g => g.ToList());

        var perfiles = new Dictionary<string, PerfilConceptos>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pendientes)
        {
            var conceptos = p.Cfdi.Conceptos.Count > 0 ? p.Cfdi.Conceptos : conceptosPorId.GetValueOrDefault(p.Cfdi.Id) ?? [];
            perfiles[p.Cfdi.Uuid] = Perfil(conceptos);
        }

        var claves = perfiles.Values.SelectMany(p => p.ImportePorClave.Keys).Distinct(StringComparer.Ordinal).ToList();
        if (claves.Count == 0) return ranking;

        var filas = await _db.CfdiConceptos.AsNoTracking()
            .Where(c => c.Cfdi.EmpresaId == empresaId && !c.Cfdi.EsCancelado
                && c.ClaveProdServ != null && claves.Contains(c.ClaveProdServ))
            .Select(c => new { c.ClaveProdServ, c.Cfdi.Uuid, c.Cfdi.RfcEmisor, c.Cfdi.RfcReceptor, c.Cfdi.Fecha, c.Cfdi.TipoComprobante })
            .ToListAsync(ct);

        // Claves y CFDIs de cada otra contraparte, por sentido y tipo. Ni los RFC genéricos ni la
        // propia empresa son evidencia de parecido.
        var rfcPropio = Norm(rfcEmpresa);
        var acumulados = new Dictionary<(string Sentido, string Tipo, string Rfc), AcumuladoParecido>();
        foreach (var f in filas)
        {
            var lado = Lado(f.RfcEmisor, f.RfcReceptor, rfcEmpresa);
            if (lado is null) continue;
            var rfc = lado.Value.Contraparte;
            if (rfc.Length == 0 || EsGenerico(rfc) || rfc == rfcPropio) continue;
            var clave = f.ClaveProdServ!.Trim();
            if (!EsClaveValida(clave)) continue;

            var llave = (lado.Value.Sentido, f.TipoComprobante, rfc);
            if (!acumulados.TryGetValue(llave, out var acumulado))
                acumulados[llave] = acumulado = new AcumuladoParecido();
            acumulado.Claves.Add(clave);
            acumulado.Cfdis.TryAdd(f.Uuid, new CandidatoCfdi(f.Uuid, lado.Value.Sentido, rfc, f.Fecha, f.TipoComprobante));
        }

        foreach (var p in pendientes)
        {
            var perfil = perfiles[p.Cfdi.Uuid];
            if (perfil.Total <= 0m || perfil.ImportePorClave.Count == 0) continue;

            var ordenados = acumulados
                .Where(a => a.Key.Sentido == p.Sentido && a.Key.Tipo == p.Cfdi.TipoComprobante && a.Key.Rfc != p.Contraparte)
                .Select(a =>
                {
                    var puntaje = a.Value.Claves.Sum(k => perfil.ImportePorClave.GetValueOrDefault(k)) / perfil.Total;
                    var cfdis = a.Value.Cfdis.Values
                        .Where(k => !string.Equals(k.Uuid, p.Cfdi.Uuid, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(k => k.Fecha)
                        .ThenBy(k => k.Uuid, StringComparer.Ordinal)
                        .ToList();
                    return new RfcParecidoCandidato(a.Key.Rfc, puntaje, cfdis.Count == 0 ? default : cfdis[0].Fecha, cfdis);
                })
                .Where(r => r.Puntaje > 0m && r.Cfdis.Count > 0)
                .OrderByDescending(r => r.Puntaje)
                .ThenByDescending(r => r.FechaMasReciente)
                .ThenBy(r => r.Rfc, StringComparer.Ordinal);

            var lista = new List<RfcParecidoCandidato>();
            var quedan = MaximoParecidos;
            foreach (var r in ordenados)
            {
                if (quedan == 0) break;
                var tomados = r.Cfdis.Take(quedan).ToList();
                lista.Add(r with { Cfdis = tomados });
                quedan -= tomados.Count;
            }
            if (lista.Count > 0) ranking[p.Cfdi.Uuid] = lista;
        }
        return ranking;
    }

    /// <summary>Importe neto de descuento de los conceptos, en total y por clave válida.</summary>
    private static PerfilConceptos Perfil(IEnumerable<Dominio.CfdiConcepto> conceptos)
    {
        var porClave = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var total = 0m;
        foreach (var c in conceptos)
        {
            var importe = c.Importe - (c.Descuento ?? 0m);
            total += importe;
            var clave = c.ClaveProdServ?.Trim();
            if (EsClaveValida(clave)) porClave[clave!] = porClave.GetValueOrDefault(clave!) + importe;
        }
        return new PerfilConceptos(total, porClave);
    }
}
