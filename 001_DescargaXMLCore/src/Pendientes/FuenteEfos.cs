// webapp/DescargaXML.Core/Pendientes/FuenteEfos.cs
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Proveedores en la lista de la SAT (EFOS). Art. 69-B: su operación se debe
/// acreditar o no se deduce.
/// </summary>
public sealed class FuenteEfos : IFuentePendientes
{
    public FuentePendientes Fuente => FuentePendientes.Efos;

    /// <summary>
    /// Días para atender al proveedor definitivo, contados desde la publicación
    /// en el DOF o, si no está capturada, desde la del SAT.
    /// </summary>
    public const int DiasPlazoDefinitivo = 30;

    /// <summary>En el motivo el nombre del proveedor estorba si la razón social es muy larga.</summary>
    public const int MaxNombreEnMotivo = 100;

    private readonly AppDbContext _db;

    public FuenteEfos(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var (listados, recibidas) = await CargarRecibidasEnListaAsync(
            _db, empresa.Id, empresa.Rfc, soloRfc: null, incluirEmpresa: false, ct);

        if (listados.Count == 0) return [];

        var pendientes = new List<PendienteDetectado>();

        // Ordering by RFC keeps the output order stable between runs.
        foreach (var e in listados.OrderBy(x => x.Rfc))
        {
            if (!recibidas.TryGetValue(e.Rfc.Trim().ToUpperInvariant(), out var deEsteProveedor))
                continue; // en la lista, pero sin facturas tuyas: nada que avisar

            // Groups from GroupBy are never empty, so the first invoice is always present. Its
            // issuer name stands in when the list has no name, and the RFC when both are missing.
            var nombre = Acortar(string.IsNullOrWhiteSpace(e.Nombre)
                ? deEsteProveedor[0].NombreEmisor ?? e.Rfc
                : e.Nombre);
            // The RFC is escaped so characters such as & do not break the query string.
            var detalle = $"/Efos?EmpresaId={empresa.Id}&Rfc={Uri.EscapeDataString(e.Rfc)}";
            var fechaSituacion = e.FechaSituacion();

            // Any other situation adds no item for this supplier.
            switch (e.Situacion)
            {
                case SituacionEfos.Presunto:
                {
                    var r = Resumir(deEsteProveedor);
                    var desde = fechaSituacion is { } f ? " desde el " + Fecha(f) : "";
                    pendientes.Add(new PendienteDetectado(
                        TipoPendiente.ProveedorEfos, e.Rfc,
                        null,
                        null,
                        SeveridadPendiente.Media,
                        $"{nombre} ({e.Rfc}) está publicado como presunto EFOS (69-B){desde}. " +
                        $"Tienes {r.Facturas} facturas recibidas por {Importe(r.TotalMxn)}{SinTc(r)}. " +
                        "Qué hacer: revisa las facturas y junta la evidencia de que la operación fue real " +
                        "(contrato, entregables, pagos bancarios). Si el proveedor desvirtúa, este pendiente se cierra solo.",
                        detalle,
                        null, null, false));
                    break;
                }

                // The deadline is 30 days after the DOF date, or after the SAT date if DOF is
                // missing; a 1 March publication is due 31 March. With neither date there is no
                // deadline.
                case SituacionEfos.Definitivo:
                {
                    var r = Resumir(deEsteProveedor);
                    var quien = fechaSituacion is { } f0 ? " el " + Fecha(f0) : "";
                    // DOF is named only when that date is captured, the same date
                    // VencimientoDefinitivo counts from.
                    var publico = e.DefinitivoPublicacionDof is not null ? "DOF" : "SAT";
                    pendientes.Add(new PendienteDetectado(
                        TipoPendiente.ProveedorEfos, e.Rfc,
                        null,
                        null,
                        SeveridadPendiente.Alta,
                        $"{nombre} ({e.Rfc}) quedó como EFOS definitivo{quien}. " +
                        $"Sus {r.Facturas} facturas por {Importe(r.TotalMxn)} (IVA {Importe(r.IvaMxn)}){SinTc(r)} " +
                        "ya no se pueden deducir ni acreditar. " +
                        "Qué hacer: dentro del plazo, acredita que la operación fue real o presenta la " +
                        "declaración complementaria corrigiéndolas; después márcalo resuelto con la nota de lo que se hizo.",
                        detalle,
                        VencimientoDefinitivo(e),
                        fechaSituacion is { } f1 ? $"Pasó a definitivo el {Fecha(f1)} ({publico})" : "Pasó a definitivo",
                        false));
                    break;
                }

                // Cerrados: se registran ya resueltos, con severidad baja.
                case SituacionEfos.Desvirtuado:
                    pendientes.Add(Cierre(e, detalle,
                        "El proveedor desvirtuó" + ElFecha(fechaSituacion) + "."));
                    break;

                case SituacionEfos.SentenciaFavorable:
                    pendientes.Add(Cierre(e, detalle,
                        "El proveedor obtuvo sentencia favorable" + ElFecha(fechaSituacion) + "."));
                    break;
            }
        }

        return pendientes;
    }

    /// <summary>
    /// Los RFC de la lista con las facturas recibidas de cada uno, agrupadas
    /// por RFC normalizado.
    ///
    /// Si el RFC se guardó con algún espacio o en otra capitalización, se
    /// compara ignorando espacios y capitalización y se buscan las facturas
    /// por los RFC tal como están escritos.
    /// </summary>
    public static async Task<(List<RegistroEfos> Listados, Dictionary<string, List<CfdiDescargado>> Recibidas)>
        CargarRecibidasEnListaAsync(AppDbContext db, int empresaId, string empresaRfc,
                                    string? soloRfc, bool incluirEmpresa, CancellationToken ct)
    {
        var vacio = (new List<RegistroEfos>(), new Dictionary<string, List<CfdiDescargado>>());

        // Only issuers of non-cancelled income (I) and credit-note (E) invoices received by this
        // company are read, so the list lookup below covers just suppliers it actually dealt with.
        var reemitidos = await db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId
                     && c.RfcReceptor == empresaRfc
                     && !c.EsCancelado
                     && (c.TipoComprobante == "I" || c.TipoComprobante == "E"))
            .Select(c => c.RfcEmisor)
            .Distinct()
            .ToListAsync(ct);

        if (reemitidos.Count == 0) return vacio;

        // normalizado → cómo estaba escrito, por si una captura quedó con
        // espacios o en minúsculas y hay que pedirlo tal cual.
        var originalesPorNormal = reemitidos.GroupBy(x => x.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.ToList());

        // soloRfc is compared with normalized keys, so it must arrive trimmed and uppercase or
        // nothing matches.
        var normales = originalesPorNormal.Keys
            .Where(k => soloRfc is null || k == soloRfc)
            .ToList();

        var listados = await db.Efos.AsNoTracking()
            .Where(e => normales.Contains(e.Rfc))
            .ToListAsync(ct);

        if (listados.Count == 0) return vacio;

        // Each listed RFC is mapped back to every spelling it was stored with, because the invoice
        // query compares RfcEmisor exactly. Distinct keeps a spelling from repeating when two list
        // rows share an RFC.
        var originales = listados
            .Where(r => originalesPorNormal.ContainsKey(r.Rfc.Trim().ToUpperInvariant()))
            .SelectMany(r => originalesPorNormal[r.Rfc.Trim().ToUpperInvariant()])
            .Distinct()
            .ToList();

        // Impuestos are loaded because Resumir reads them for the IVA sum.
        IQueryable<CfdiDescargado> query = db.Cfdis.AsNoTracking().Include(c => c.Impuestos);
        if (incluirEmpresa) query = query.Include(c => c.Empresa);

        var cfdis = await query
            .Where(c => c.EmpresaId == empresaId
                     && c.RfcReceptor == empresaRfc
                     && !c.EsCancelado
                     && (c.TipoComprobante == "I" || c.TipoComprobante == "E")
                     && originales.Contains(c.RfcEmisor))
            .ToListAsync(ct);

        // Grouping by the normalized RFC joins all stored spellings into one list, and it is the
        // key DetectarAsync looks up with e.Rfc.Trim().ToUpperInvariant().
        var recibidas = cfdis.GroupBy(c => c.RfcEmisor.Trim().ToUpperInvariant())
                             .ToDictionary(g => g.Key, g => g.ToList());

        return (listados, recibidas);
    }

    /// <summary>
    /// Vencimiento de desvirtuar. Si la publicación en el DOF quedó sin capturar,
    /// se cuenta desde la del SAT.
    /// </summary>
    public static DateOnly? VencimientoDefinitivo(RegistroEfos r) =>
        (r.DefinitivoPublicacionDof ?? r.DefinitivoPublicacionSat) is { } publicado
            ? publicado.AddDays(DiasPlazoDefinitivo)
            : null;

    public static ResumenFacturasProveedor Resumir(IEnumerable<CfdiDescargado> recibidas)
    {
        var n = 0;
        var sinTc = 0;
        decimal total = 0, iva = 0;

        foreach (var c in recibidas)
        {
            n++;
            // An invoice with no MXN total still counts in Facturas but adds nothing to total or
            // IVA; SinTc reports how many.
            if (ImportesMxn.TotalMxn(c) is not { } t) { sinTc++; continue; }

            // Credit notes subtract from both total and IVA, e.g. a 1,000 invoice and a 200 credit
            // note sum to 800.
            var s = c.TipoComprobante == "E" ? -1m : 1m;              // nota de crédito resta
            total += s * t;
            // Only transferred tax 002 rows at comprobante level are summed.
            iva += s * c.Impuestos
                .Where(i => i.Impuesto == "002" && i.Tipo == TipoImpuesto.Traslado
                            && i.Origen == OrigenImpuesto.Comprobante)
                .Sum(i => i.ImporteMxn);
        }

        return new ResumenFacturasProveedor(n, total, iva, sinTc);
    }

    /// <summary>
    /// The final true records the item as already resolved, with low severity and no deadline.
    /// </summary>
    private static PendienteDetectado Cierre(RegistroEfos r, string enlace, string nota) =>
        new(TipoPendiente.ProveedorEfos, r.Rfc, null, null, SeveridadPendiente.Baja,
            nota, enlace, null, null, true);

    /// <summary>
    /// A fixed es-MX culture keeps month names and currency format independent of the server
    /// culture; 1234.5 prints as $1,234.50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cultura =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    private static string Acortar(string nombre)
    {
        nombre = nombre.Trim();
        // A 150-character name becomes its first 100 characters, end-trimmed, plus "…".
        return nombre.Length <= MaxNombreEnMotivo
            ? nombre
            : nombre[..MaxNombreEnMotivo].TrimEnd() + "…";
    }

    /// <summary>
    /// Fecha en palabras: "4 de abril de 2024", no "04/04/2024".
    /// </summary>
    private static string Fecha(DateOnly f) => f.ToString("d 'de' MMMM 'de' yyyy", Cultura);

    private static string ElFecha(DateOnly? f) => f is { } x ? " el " + Fecha(x) : "";

    /// <summary>
    /// El motivo es lo que se lee en el panel sin entrar al detalle, así que
    /// dice cuánto dinero hay debajo.
    /// </summary>
    private static string Importe(decimal v) => v.ToString("C2", Cultura);

    /// <summary>
    /// Algún CFDI sin tipo de cambio: el MXN del resumen no lo incluye y hay
    /// que decirlo en el pendiente.
    /// </summary>
    private static string SinTc(ResumenFacturasProveedor r) =>
        r.SinTipoCambio > 0 ? $" ({r.SinTipoCambio} sin tipo de cambio, no incluidas en el importe)" : "";
}

/// <summary>
/// Resumen de las facturas recibidas de un proveedor, para el pendiente y la vista.
/// </summary>
public sealed record ResumenFacturasProveedor(int Facturas, decimal TotalMxn, decimal IvaMxn,
    int SinTipoCambio);
