/*
 * Loads, up to the end of the cutoff day, advance income invoices, income or expense documents
 * with a type 07 relation, and expense documents with a type 03 relation. It then follows UUIDs
 * declared in their relations and fetches any referenced documents not yet loaded, in repeated
 * passes. A working chain set starts from the advance invoices and grows through type 04
 * references. Type 07 references are also fetched, but they join that set only if a chain member
 * also names them through 04. GenerarAsync passes the loaded list and the parameters to
 * CalculadoraAnticipos.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>
/// Carga los ingresos de anticipo, los comprobantes con relación 07 y las notas de crédito
/// con relación 03, y arma la cadena de anticipos mediante UUIDs declarados en Tipo 04/07.
/// </summary>
public sealed class ReporteAnticipos
{
    /// <summary>
    /// Caps the number of expansion passes, so links deeper than this are not followed.
    /// </summary>
    private const int ProfundidadMaxima = 20;
    /// <summary>
    /// Maximum number of UUIDs per database query.
    /// </summary>
    private const int Lote = 500;
    private readonly AppDbContext _db;

    public ReporteAnticipos(AppDbContext db) => _db = db;

    public async Task<ResultadoAnticipos> GenerarAsync(ParametrosAnticipos p, CancellationToken ct)
        => CalculadoraAnticipos.Calcular(await CargarAsync(p, ct), p);

    public async Task<IReadOnlyList<CfdiDescargado>> CargarAsync(ParametrosAnticipos p, CancellationToken ct)
    {
        // Exclusive upper bound: a cutoff at 15:00 on a day becomes midnight starting the next
        // day, so the whole cutoff day is included.
        DateTime corte = p.Corte.Date.AddDays(1);
        List<CfdiDescargado> todos = await FiltroEmpresas.PorEmpresas(_db.Cfdis.Include(c => c.Empresa)
                .Include(c => c.Relaciones), p.EmpresaIds).Where(c => c.Fecha < corte &&
                (c.TipoComprobante == "I" && c.EsAnticipo ||
                 (c.TipoComprobante == "I" || c.TipoComprobante == "E") &&
                 c.Relaciones.Any(r => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "07") ||
                 c.TipoComprobante == "E" &&
                 c.Relaciones.Any(r => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "03"))
                ).AsSplitQuery().AsNoTracking().ToListAsync(ct);
        var ids = new HashSet<int>(todos.Select(c => c.Id));
        // Keyed by company plus normalized UUID; with duplicates, TryAdd keeps the first document
        // seen.
        var porUuid = new Dictionary<(int Empresa, string Uuid), CfdiDescargado>();
        foreach (var c in todos) porUuid.TryAdd((c.EmpresaId, NormalizarUuid(c.Uuid)), c);
        var cadena = new HashSet<int>(todos.Where(c => c.TipoComprobante == "I" && c.EsAnticipo).Select(c => c.Id));
        // Keys referenced through 04 by chain members but not yet loaded; once fetched, those
        // documents join the chain.
        var candidatos = new HashSet<(int, string)>();
        // The two expanded sets make each document's 04 and 07 relations scanned at most once.
        var expandidos04 = new HashSet<int>();
        var expandidos07 = new HashSet<int>();
        // Every missing key is requested from the database only once.
        var pendientes = new HashSet<(int, string)>();
        for (int nivel = 0; nivel < ProfundidadMaxima; nivel++)
        {
            var nuevos = new List<(int Empresa, string Uuid)>();
            bool crecio = false;
            // Add inside the filter both marks and selects, and ToList fixes the selection before
            // iterating.
            foreach (var c in todos.Where(c => cadena.Contains(c.Id) && expandidos04.Add(c.Id)).ToList())
                foreach (var r in c.Relaciones.Where(r =>
                    r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "04" &&
                    !string.IsNullOrWhiteSpace(r.UuidRelacionado)))
                {
                    var k = (c.EmpresaId, NormalizarUuid(r.UuidRelacionado!));
                    // Growth alone forces another pass, since the new member's own 04 relations
                    // are still unscanned.
                    if (porUuid.TryGetValue(k, out var hijo)) { if (cadena.Add(hijo.Id)) crecio = true; }
                    else { candidatos.Add(k); if (pendientes.Add(k)) nuevos.Add(k); }
                }
            // Unlike the 04 scan, this covers every loaded document, not only chain members.
            foreach (var c in todos.Where(c => expandidos07.Add(c.Id)).ToList())
                foreach (var r in c.Relaciones.Where(r =>
                    r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "07" &&
                    !string.IsNullOrWhiteSpace(r.UuidRelacionado)))
                {
                    var k = (c.EmpresaId, NormalizarUuid(r.UuidRelacionado!));
                    if (!porUuid.ContainsKey(k) && pendientes.Add(k)) nuevos.Add(k);
                }
            // Nothing to fetch and no growth means the chain is complete.
            if (nuevos.Count == 0 && !crecio) break;
            var agregados = new List<CfdiDescargado>();
            foreach (var grupo in nuevos.GroupBy(x => x.Empresa))
            {
                var uuids = grupo.Select(x => x.Uuid).Distinct().ToList();
                // For example, 1,200 UUIDs for one company run as queries of 500, 500 and 200.
                for (int i = 0; i < uuids.Count; i += Lote)
                {
                    var lote = uuids.Skip(i).Take(Lote).ToList();
                    agregados.AddRange(await _db.Cfdis.Include(c => c.Empresa).Include(c => c.Relaciones)
                        .AsNoTracking().AsSplitQuery().Where(c => c.EmpresaId == grupo.Key &&
                            c.Fecha < corte && (c.TipoComprobante == "I" || c.TipoComprobante == "E") &&
                            lote.Contains(c.Uuid)).ToListAsync(ct));
                }
            }
            // ids.Add filters out documents already in the list.
            var incorporados = agregados.Where(c => ids.Add(c.Id)).ToList();
            foreach (var c in incorporados)
            {
                var k = (c.EmpresaId, NormalizarUuid(c.Uuid));
                porUuid.TryAdd(k, c);
                if (candidatos.Contains(k)) cadena.Add(c.Id);
            }
            todos.AddRange(incorporados);
            // Ends when the fetch found nothing and the chain did not grow.
            if (incorporados.Count == 0 && !crecio) break;
        }
        // Only the documents are returned; the chain set itself is not.
        return todos;
    }
    /// <summary>
    /// Trims and upper-cases UUIDs so that keys match regardless of spacing or case.
    /// </summary>
    internal static string NormalizarUuid(string u) => u.Trim().ToUpperInvariant();
}
