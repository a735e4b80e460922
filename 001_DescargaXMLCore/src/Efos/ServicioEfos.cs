using ClosedXML.Excel;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Efos;

/// <summary>
/// Host sin estado de UI para leer/exportar la página EFOS del servidor.
/// La página queda como orquestación delgada; toda esta lógica es testeable y reutilizable.
/// </summary>
public sealed class ServicioEfos
{
    private readonly AppDbContext _db;
    private readonly ReporteContabilizacion _contabilidad;
    public ServicioEfos(AppDbContext db, ReporteContabilizacion contabilidad) { _db = db; _contabilidad = contabilidad; }

    /// <summary>Última actualización exitosa de la lista EFOS empaquetada.</summary>
    public Task<ActualizacionEfos?> UltimaExitosaAsync(CancellationToken ct) =>
        _db.ActualizacionesEfos.AsNoTracking()
            .Where(a => a.Estado == EstadoActualizacionEfos.Exitosa)
            .OrderByDescending(a => a.FechaUtc).ThenByDescending(a => a.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>Última actualización intentada, exitosa o no, para diagnóstico en servidor.</summary>
    public Task<ActualizacionEfos?> UltimaAsync(CancellationToken ct) =>
        _db.ActualizacionesEfos.AsNoTracking()
            .OrderByDescending(a => a.FechaUtc).ThenByDescending(a => a.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Proveedores EFOS con CFDI recibidos en la empresa, filtrados como LO NOTIFICADO: sólo los
    /// que tienen (o tuvieron) expediente pendiente. Si se incluyen los históricos y un RFC repite
    /// entre publicaciones, gana el estado de su expediente más reciente.
    /// </summary>
    public async Task<IReadOnlyList<ProveedorEfosVista>> ProveedoresAsync(int empresaId, bool incluirHistorico, CancellationToken ct)
    {
        // An unknown company, or one with no RFC, yields an empty list.
        var rfc = await RfcEmpresaAsync(empresaId, ct);
        if (rfc is null) return Array.Empty<ProveedorEfosVista>();

        var (lista, porProveedor) = await FuenteEfos.CargarRecibidasEnListaAsync(_db, empresaId, rfc, soloRfc: null, incluirEmpresa: false, ct);
        return await ArmarProveedoresAsync(empresaId, lista, porProveedor, incluirHistorico, ct);
    }

    /// <summary>CFDI recibidos de EFOS por un proveedor, con su póliza contable (si está en CONTPAQi).</summary>
    public async Task<FacturasEfos?> FacturasAsync(int empresaId, string rfc, CancellationToken ct)
    {
        // A null or blank RFC normalizes to empty and yields null below, the same as an unknown
        // company.
        var normal = (rfc ?? "").Trim().ToUpperInvariant();
        var rfcEmpresa = await RfcEmpresaAsync(empresaId, ct);
        if (rfcEmpresa is null || normal.Length == 0) return null;

        var (lista, porProveedor) = await FuenteEfos.CargarRecibidasEnListaAsync(_db, empresaId, rfcEmpresa, soloRfc: normal, incluirEmpresa: true, ct);
        var registro = lista.FirstOrDefault(r => r.Rfc.Trim().ToUpperInvariant() == normal);
        if (registro is null) return null;

        // porProveedor is keyed by the normalized RFC. A supplier with no CFDI gets an empty list,
        // newest first otherwise.
        var cfdis = porProveedor.TryGetValue(normal, out var d)
            ? d.OrderByDescending(c => c.Fecha).ToList()
            : new List<CfdiDescargado>();

        var (facturas, conError, avisos) = await ArmarFacturasAsync(cfdis, ct);
        // Name fallback order is the list record's name, then the emitter name of the newest CFDI,
        // then the RFC itself.
        var nombre = !string.IsNullOrWhiteSpace(registro.Nombre) ? registro.Nombre : cfdis.FirstOrDefault()?.NombreEmisor ?? registro.Rfc;
        return new FacturasEfos(registro.Rfc, nombre, facturas, conError, avisos);
    }

    /// <summary>Excel de proveedores y de facturas con sus pólizas.</summary>
    public async Task<byte[]> ExcelAsync(int empresaId, bool incluirHistorico, CancellationToken ct)
    {
        var rfc = await RfcEmpresaAsync(empresaId, ct);
        // Without a company RFC the workbook is still built, with headers only and no rows.
        var (lista, porProveedor) = rfc is null
            ? (new List<RegistroEfos>(), new Dictionary<string, List<CfdiDescargado>>())
            : await FuenteEfos.CargarRecibidasEnListaAsync(_db, empresaId, rfc, soloRfc: null, incluirEmpresa: true, ct);

        var proveedores = await ArmarProveedoresAsync(empresaId, lista, porProveedor, incluirHistorico, ct);

        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        var hoja = libro.AddWorksheet("Proveedores");
        Encabezados(hoja, "RFC", "Nombre", "Situación", "Publicación SAT", "Publicación DOF",
            "Facturas", "Total MXN", "IVA MXN", "Sin tipo de cambio");
        // Data starts at row 2, under the header row.
        var fila = 2;
        foreach (var p in proveedores)
        {
            hoja.Cell(fila, 1).SetValue(p.Rfc);
            hoja.Cell(fila, 2).SetValue(p.Nombre);
            hoja.Cell(fila, 3).SetValue(TextoSituacion(p.Situacion));
            Fecha(hoja.Cell(fila, 4), p.PublicacionSat);
            Fecha(hoja.Cell(fila, 5), p.PublicacionDof);
            hoja.Cell(fila, 6).SetValue(p.Resumen.Facturas);
            Monto(hoja.Cell(fila, 7), p.Resumen.TotalMxn);
            Monto(hoja.Cell(fila, 8), p.Resumen.IvaMxn);
            hoja.Cell(fila, 9).SetValue(p.Resumen.SinTipoCambio);
            fila++;
        }
        hoja.Columns().AdjustToContents();

        var facturas = libro.AddWorksheet("Facturas y pólizas");
        Encabezados(facturas, "Proveedor RFC", "Proveedor", "Fecha", "Serie-Folio", "UUID", "Tipo",
            "Total", "Moneda", "Total MXN", "IVA MXN", "Método de pago", "Forma de pago",
            "Contabilidad", "Póliza", "Fecha póliza", "Concepto");
        fila = 2;

        // Providers are keyed by trimmed, upper-cased RFC. ToDictionary throws if two providers
        // share that key.
        var nombres = proveedores.ToDictionary(p => p.Rfc.Trim().ToUpperInvariant());
        // Invoices follow the provider order of the first sheet, and within each provider they run
        // newest first.
        var cfdis = proveedores
            .SelectMany(p => porProveedor.TryGetValue(p.Rfc.Trim().ToUpperInvariant(), out var d)
                ? d.OrderByDescending(c => c.Fecha) : Enumerable.Empty<CfdiDescargado>())
            .ToList();
        var polizas = await LeerPolizasAsync(cfdis, ct);

        foreach (var c in cfdis)
        {
            // Rows come only from providers present in this dictionary. The lookup holds as long
            // as porProveedor groups by the same normalized emitter RFC.
            var proveedor = nombres[c.RfcEmisor.Trim().ToUpperInvariant()];
            var factura = Factura(c, polizas);
            // Una fila por póliza que cita la factura; si no tiene ninguna, una sola fila en blanco.
            foreach (var p in factura.Polizas.Count == 0 ? new PolizaCfdi?[] { null } : factura.Polizas.Cast<PolizaCfdi?>().ToArray())
            {
                facturas.Cell(fila, 1).SetValue(proveedor.Rfc);
                facturas.Cell(fila, 2).SetValue(proveedor.Nombre);
                facturas.Cell(fila, 3).SetValue(factura.Fecha); facturas.Cell(fila, 3).Style.DateFormat.Format = "yyyy-mm-dd";
                // Blank parts are dropped before joining. For example, "A" and "123" give "A-123",
                // a blank series gives "123", and both blank give an empty cell.
                facturas.Cell(fila, 4).SetValue(string.Join("-", new[] { factura.Serie, factura.Folio }.Where(x => !string.IsNullOrWhiteSpace(x))));
                facturas.Cell(fila, 5).SetValue(factura.Uuid);
                facturas.Cell(fila, 6).SetValue(factura.Tipo);
                Monto(facturas.Cell(fila, 7), factura.Total);
                facturas.Cell(fila, 8).SetValue(factura.Moneda);
                // A null TotalMxn leaves the cell empty, so a missing exchange rate is not shown
                // as zero.
                if (factura.TotalMxn is { } mxn) Monto(facturas.Cell(fila, 9), mxn);
                Monto(facturas.Cell(fila, 10), factura.IvaMxn);
                facturas.Cell(fila, 11).SetValue(factura.MetodoPago ?? "");
                facturas.Cell(fila, 12).SetValue(factura.FormaPago ?? "");
                facturas.Cell(fila, 13).SetValue(factura.EstadoContable);
                // "—" marks accounting that could not be read. "Sin contabilizar" is only claimed
                // when the read worked and no entry cites the invoice.
                facturas.Cell(fila, 14).SetValue(p is not null ? p.Etiqueta
                    : (EstadoContabilizacion.EsSinLectura(factura.EstadoContable) ? "—" : "Sin contabilizar"));
                if (p?.Fecha is { } fp) { facturas.Cell(fila, 15).SetValue(fp); facturas.Cell(fila, 15).Style.DateFormat.Format = "yyyy-mm-dd"; }
                facturas.Cell(fila, 16).SetValue(p?.Concepto ?? "");
                fila++;
            }
        }
        facturas.Columns().AdjustToContents();

        // Aviso de contabilidad al inicio de la hoja de facturas: sin pólizas, una columna en blanco
        // servida en silencio cerraría cuentas por una razón falsa.
        var avisos = new List<string>();
        if (polizas.ConError.Count > 0)
            avisos.Add("No se pudo leer la contabilidad de CONTPAQi; las facturas se muestran sin pólizas.");
        avisos.AddRange(polizas.Avisos.Select(a => TextosBaseContable.Aviso(a, "Revisa la sección Contabilidad de la empresa.")));
        if (avisos.Count > 0)
        {
            // Column widths were fitted at the previous step, before these rows exist, so long
            // warning text does not widen column A. Inserting above row 1 pushes the headers and
            // data down by one row per warning.
            facturas.Row(1).InsertRowsAbove(avisos.Count);
            for (var i = 0; i < avisos.Count; i++)
            {
                facturas.Cell(i + 1, 1).SetValue(avisos[i]);
                facturas.Cell(i + 1, 1).Style.Font.Bold = true;
            }
        }

        using var ms = new MemoryStream();
        libro.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns null when the company does not exist or has no RFC.
    /// </summary>
    private Task<string?> RfcEmpresaAsync(int empresaId, CancellationToken ct) =>
        _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstOrDefaultAsync(ct);

    /// <summary>Arma la vista de UN proveedor con el estado de su expediente pendiente más
    /// reciente. El estado no se infiere: viene de tabla.</summary>
    private static ProveedorEfosVista Vista(int empresaId, RegistroEfos r,
        Dictionary<string, List<CfdiDescargado>> porProveedor, IReadOnlyDictionary<string, EstadoPendiente?> estados)
    {
        // The indexer throws on a missing key. ArmarProveedoresAsync only passes records whose
        // normalized RFC is in porProveedor.
        var cfdis = porProveedor[r.Rfc.Trim().ToUpperInvariant()];
        var (pSat, pDof) = r.PublicacionDeSituacion();
        var nombre = !string.IsNullOrWhiteSpace(r.Nombre) ? r.Nombre : cfdis[0].NombreEmisor ?? r.Rfc;
        return new ProveedorEfosVista(
            empresaId, r.Rfc, nombre, r.Situacion, pSat, pDof,
            FuenteEfos.Resumir(cfdis),
            // Un RFC repetido entre publicaciones conserva el estado de su expediente más reciente.
            // Sin expediente, no hay estado.
            estados.TryGetValue(r.Rfc, out var estado) ? estado : null);
    }

    /// <summary>
    /// Any value other than the three named ones is written as "Sentencia favorable".
    /// </summary>
    private static string TextoSituacion(SituacionEfos s) => s switch
    {
        SituacionEfos.Presunto => "Presunto",
        SituacionEfos.Definitivo => "Definitivo",
        SituacionEfos.Desvirtuado => "Desvirtuado",
        _ => "Sentencia favorable"
    };

    /// <summary>Lee la contabilidad de CONTPAQi para estos CFDI; sin CFDI no consulta nada.</summary>
    private async Task<PolizasPorEmpresa> LeerPolizasAsync(List<CfdiDescargado> cfdis, CancellationToken ct) =>
        cfdis.Count == 0
            ? new PolizasPorEmpresa(new Dictionary<int, IReadOnlyDictionary<string, IReadOnlyList<PolizaCfdi>>>(), Array.Empty<Empresa>(), null, null)
            : await _contabilidad.LeerPolizasDePaginaAsync(cfdis, ct);

    /// <summary>Arma las tarjetas de factura EFOS con su póliza.</summary>
    private async Task<(IReadOnlyList<FacturaEfosVista> Facturas, bool ConError, IReadOnlyList<AvisoBaseContable> Avisos)> ArmarFacturasAsync(
        List<CfdiDescargado> cfdis, CancellationToken ct)
    {
        // An empty list returns an empty result without querying CONTPAQi. ConError is true if any
        // company's accounting could not be read.
        var polizas = await LeerPolizasAsync(cfdis, ct);
        return (cfdis.Select(c => Factura(c, polizas)).ToList(), polizas.ConError.Count > 0, polizas.Avisos);
    }

    private static FacturaEfosVista Factura(CfdiDescargado c, PolizasPorEmpresa polizas)
    {
        // Reuses the supplier-level summary rules on a single CFDI. If its exchange rate is
        // missing, SinTipoCambio is above zero and TotalMxn is reported as null rather than a
        // wrong figure.
        var resumen = FuenteEfos.Resumir(new[] { c });
        return new FacturaEfosVista(
            c.Id, c.Fecha, c.Serie, c.Folio, c.Uuid, c.TipoComprobante, c.Total, c.Moneda ?? "MXN",
            resumen.SinTipoCambio > 0 ? null : resumen.TotalMxn, resumen.IvaMxn,
            c.MetodoPago, c.FormaPago, polizas.De(c), polizas.Estado(c));
    }

    /// <summary>Arma los proveedores del libro, evaluados como LO NOTIFICADO: sólo los que tienen
    /// (o tuvieron) expediente y, de ésos, según la opción elegida.</summary>
    private async Task<IReadOnlyList<ProveedorEfosVista>> ArmarProveedoresAsync(
        int empresaId, List<RegistroEfos> lista,
        Dictionary<string, List<CfdiDescargado>> porProveedor, bool incluirHistorico, CancellationToken ct)
    {
        // Sólo entran proveedores con operaciones recibidas: el resto quedaría sin filas y, con
        // su lugar en la lista mostrada, el recuento y los totales no cuadrarían.
        var con = lista.Where(r => incluirHistorico || r.Situacion is SituacionEfos.Presunto or SituacionEfos.Definitivo)
            .Where(r => porProveedor.ContainsKey(r.Rfc.Trim().ToUpperInvariant()))
            .ToList();
        // With no candidates, the pending-case query is skipped.
        if (con.Count == 0) return Array.Empty<ProveedorEfosVista>();

        var claves = con.Select(r => r.Rfc).ToList();
        // claves is translated into a SQL IN list, and Clave is compared with the RFC exactly as
        // stored in the list record.
        var pendientes = await _db.Pendientes.AsNoTracking()
            .Where(p => p.EmpresaId == empresaId && p.Tipo == TipoPendiente.ProveedorEfos
                        && claves.Contains(p.Clave))
            .Select(p => new { p.Clave, p.Estado, p.PrimeraVezUtc, p.Id })
            .ToListAsync(ct);
        // Keeps the case with the latest PrimeraVezUtc, with the higher Id breaking ties.
        // An RFC with no case gets no entry, and Vista
        // then reports no state.
        var estados = pendientes.GroupBy(p => p.Clave)
            .ToDictionary(g => g.Key, g => (EstadoPendiente?)g.OrderByDescending(p => p.PrimeraVezUtc).ThenByDescending(p => p.Id).First().Estado);

        // Igual que la notificación: Definitivo antes que Presunto; dentro de cada uno, el que más
        // dinero se facturó de EFOS primero y, a igualdad, por orden alfabético por RFC.
        // Ordinal, no CurrentCulture: el RFC es un identificador, y las MISMAS reglas deben dar
        // el MISMO orden en el navegador y en el Excel.
        return con.Select(r => Vista(empresaId, r, porProveedor, estados))
            .OrderBy(p => p.Situacion == SituacionEfos.Definitivo ? 0 : p.Situacion == SituacionEfos.Presunto ? 1 : 2)
            .ThenByDescending(p => p.Resumen.TotalMxn)
            .ThenBy(p => p.Rfc, StringComparer.Ordinal)
            .ToList();
    }

    private static void Encabezados(IXLWorksheet hoja, params string[] columnas)
    {
        // ClosedXML cells are 1-based, so column i goes to cell i + 1.
        for (var i = 0; i < columnas.Length; i++)
        {
            var celda = hoja.Cell(1, i + 1);
            celda.SetValue(columnas[i]);
            EstiloExcel.Encabezado(celda);
        }
    }

    private static void Fecha(IXLCell celda, DateOnly? fecha)
    {
        // A null date leaves the cell empty.
        if (fecha is not { } f) return;
        // The cell stores a DateTime, so the date is set at midnight and formatted to show the day
        // only.
        celda.SetValue(f.ToDateTime(TimeOnly.MinValue));
        celda.Style.DateFormat.Format = "yyyy-mm-dd";
    }

    private static void Monto(IXLCell celda, decimal valor)
    {
        celda.SetValue(valor);
        celda.Style.NumberFormat.Format = "#,##0.00";
    }
}
