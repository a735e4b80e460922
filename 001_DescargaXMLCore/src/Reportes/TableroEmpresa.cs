using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Tablero ejecutivo de una empresa: ingresos, egresos y neto (con y sin impuestos), IVA del
/// periodo, IVA a favor o a pagar y los principales clientes y proveedores. Lo calcula sobre la
/// misma lógica del contador — el estado de resultados y el reporte de IVA — con la regla
/// fiscal completa (PUE + los PPD cobrados en el periodo) y filtrado al RFC de la empresa y a
/// los usos elegidos.
/// </summary>
public sealed class TableroEmpresa
{
    /// <summary>Tamaño de cada ranking; clientes y proveedores se cortan al mismo número.</summary>
    public const int TamanoTop = 10;

    private readonly AppDbContext _db;
    private readonly ReporteIngresosEgresos _ingresosEgresos;
    private readonly ReporteIvaPorPeriodo _iva;

    public TableroEmpresa(AppDbContext db, ReporteIngresosEgresos ingresosEgresos, ReporteIvaPorPeriodo iva)
    {
        _db = db;
        _ingresosEgresos = ingresosEgresos;
        _iva = iva;
    }

    /// <summary>
    /// Años que aparecen en el tablero como opciones de filtro: desde el primer CFDI de la
    /// empresa hasta el año en curso, del más reciente al más antiguo.
    /// </summary>
    public async Task<IReadOnlyList<int>> AniosDisponiblesAsync(int empresaId, DateTime hoy, CancellationToken ct)
    {
        var primera = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId)
            .OrderBy(c => c.Fecha)
            .Select(c => (DateTime?)c.Fecha)
            .FirstOrDefaultAsync(ct);

        // Math.Min keeps a first CFDI dated in a future year from starting the range after the
        // current year. With no CFDIs the list holds only the current year. A first CFDI three
        // years back gives four entries, newest first.
        var desde = Math.Min(primera?.Year ?? hoy.Year, hoy.Year);
        return Enumerable.Range(desde, hoy.Year - desde + 1).Reverse().ToList();
    }

    /// <summary>El rango de fechas (inclusivo) del periodo elegido.</summary>
    public static (DateTime Inicio, DateTime Fin) Periodo(int anio, int? mes, DateTime hoy) =>
        mes.HasValue
            ? (new DateTime(anio, mes.Value, 1), new DateTime(anio, mes.Value, DateTime.DaysInMonth(anio, mes.Value)))
            : (new DateTime(anio, 1, 1), anio == hoy.Year ? hoy.Date : new DateTime(anio, 12, 31));

    /// <summary>Neto de una nómina: lo que recibe el trabajador.</summary>
    public static decimal NominaNeta(CfdiDescargado c) =>
        (c.NominaPercepciones ?? 0m) + (c.NominaOtrosPagos ?? 0m) - (c.NominaDeducciones ?? 0m);

    /// <param name="usos">
    /// Filtro por uso del CFDI (aplica a todo el tablero); <see cref="UsosPorSentido.Todas"/> cuando no
    /// se indica.
    /// </param>
    /// <param name="conImpuestos">
    /// Modo de cálculo de los ingresos y los egresos: <c>true</c> con impuestos (IVA incluido, por
    /// defecto) o <c>false</c> sin impuestos (el TOTAL menos el IVA trasladado). Afecta los ingresos y
    /// egresos de las cajas y el top de clientes y proveedores, no la nómina ni lo cobrado.
    /// </param>
    public async Task<DatosTablero> GenerarAsync(
        int empresaId,
        int? anio,
        int? mes,
        DateTime hoy,
        CancellationToken ct,
        UsosPorSentido? usos = null,
        bool conImpuestos = true,
        bool incluirImportacion = false)
    {
        // Dropping the time keeps the end of the current-year period at midnight of today, and the
        // whole day is added back by the exclusive limit in ContarTrasladosAsync.
        hoy = hoy.Date;

        var aniosDisp = await AniosDisponiblesAsync(empresaId, hoy, ct);
        // A requested year outside the available list falls back to the current year. A month
        // outside 1..12 is dropped, so the period becomes the whole year.
        var a = anio is { } an && aniosDisp.Contains(an) ? an : hoy.Year;
        var m = mes is >= 1 and <= 12 ? mes : null;
        var (inicio, fin) = Periodo(a, m, hoy);
        // Con mes, un solo punto. Sin mes, todos los meses transcurridos del año —o del año
        // completo si el año ya pasó—, para que las gráficas salgan completas y alineadas aunque
        // algún mes no tenga movimientos.
        var meses = m is { } mm ? [mm] : Enumerable.Range(1, a == hoy.Year ? hoy.Month : 12).ToArray();

        // FirstAsync throws when no company has this id.
        var rfc = await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);

        usos ??= UsosPorSentido.Todas;
        // The same filter feeds the income/expense selection and the VAT report, so boxes, nets
        // and VAT cover the same period and uses.
        var filtro = FiltroReporte.De(empresaId, inicio, fin) with { UsosCfdi = usos };
        // El servicio compone la regla fiscal (PUE por fecha de emisión; PPD por fecha de cobro) y
        // trae las notas de crédito cuya emisión cae en el periodo, sin repetirla aquí.
        var cfdis = await _ingresosEgresos.SeleccionarAsync(filtro, ct);
        var filasIe = ReporteIngresosEgresos.Calcular(cfdis, conImpuestos);
        var (trasladosEmitidos, trasladosRecibidos) = await ContarTrasladosAsync(empresaId, rfc, inicio, fin, usos, ct);
        var filasIva = await _iva.GenerarAsync(filtro, ct, considerarNotas: true, incluirImportacion: incluirImportacion);

        var cajasEmitidos = Cajas(cfdis, rfc, emitidos: true, trasladosEmitidos, conImpuestos);
        var cajasRecibidos = Cajas(cfdis, rfc, emitidos: false, trasladosRecibidos, conImpuestos);
        var netos = Netos(meses, filasIe);
        var iva = Iva(meses, filasIva);
        var topClientes = Top(cfdis, rfc, clientes: true, conImpuestos);
        var topProveedores = Top(cfdis, rfc, clientes: false, conImpuestos);

        // Ingresos y egresos sin MXN: sin equivalencia no se convierten y no suman a los totales; se
        // cuentan aparte para que la pantalla lo diga en vez de dar cifras desiguales en silencio.
        var sinMonedaMxn = cfdis.Count(c =>
            (c.TipoComprobante is "I" or "E") && ImportesMxn.TotalMxn(c) is null);

        return new DatosTablero(
            a, m, inicio, fin, aniosDisp,
            cajasEmitidos, cajasRecibidos,
            netos, iva,
            topClientes, topProveedores,
            sinMonedaMxn, conImpuestos);
    }

    /// <summary>
    /// RFCs are compared ignoring case.
    /// </summary>
    private static bool EsDe(string rfcCfdi, string rfcEmpresa) =>
        string.Equals(rfcCfdi, rfcEmpresa, StringComparison.OrdinalIgnoreCase);

    // El importe que suma a las cajas y al top: IVA incluido o sin impuestos.
    private static Func<CfdiDescargado, decimal?> ImporteIe(bool conImpuestos) =>
        conImpuestos ? ImportesMxn.TotalMxn : ImportesMxn.TotalSinImpuestosMxn;

    private static CajasSentido Cajas(IReadOnlyList<CfdiDescargado> cfdis, string rfc, bool emitidos, int traslados, bool conImpuestos)
    {
        // "Mis CFDIs" cuentan solo los del RFC de la empresa por ese lado (los traslados se
        // añaden aparte).
        var propios = cfdis.Where(c => EsDe(emitidos ? c.RfcEmisor : c.RfcReceptor, rfc)).ToList();
        CajaTotal Caja(string tipo, Func<CfdiDescargado, decimal?> importe)
        {
            var delTipo = propios.Where(c => c.TipoComprobante == tipo).ToList();
            // A null amount adds 0 but the document still adds to the count, so a box can show
            // documents with no amount.
            return new(delTipo.Sum(c => importe(c) ?? 0m), delTipo.Count);
        }
        return new CajasSentido(
            Caja("I", ImporteIe(conImpuestos)),
            Caja("E", ImporteIe(conImpuestos)),
            Caja("N", c => NominaNeta(c)),
            traslados,
            Caja("P", c => c.PagoMontoMxn));
    }

    private static IReadOnlyList<NetoMes> Netos(IReadOnlyList<int> meses, IReadOnlyList<IngresoEgresoPorMes> filas) =>
        meses.Select(m =>
        {
            // A month with no row gets zeros, so every month in the list yields a point and the
            // charts stay aligned.
            var ie = filas.FirstOrDefault(f => f.Mes == m && f.TipoComprobante == "I/E");
            var n = filas.FirstOrDefault(f => f.Mes == m && f.TipoComprobante == "N");
            return new NetoMes(
                m,
                ie?.TotalIngresos ?? 0m,
                ie?.NotasCreditoEmitidas ?? 0m,
                n?.NominaNeto ?? 0m,
                ie?.TotalEgresos ?? 0m,
                ie?.NotasCreditoRecibidas ?? 0m);
        }).ToList();

    private static IReadOnlyList<IvaMes> Iva(IReadOnlyList<int> meses, IReadOnlyList<IvaPorMes> filas) =>
        meses.Select(m =>
        {
            var f = filas.FirstOrDefault(x => x.Mes == m);
            // A month without a VAT row shows zero charged, creditable and import VAT.
            return new IvaMes(m, f?.Trasladado.IvaNeto ?? 0m, f?.Acreditable.IvaNeto ?? 0m, f?.ImportacionAcreditable ?? 0m);
        }).ToList();

    private static TopContrapartes Top(IReadOnlyList<CfdiDescargado> cfdis, string rfc, bool clientes, bool conImpuestos)
    {
        // La contraparte es del otro lado, y una operación consigo misma no es venta ni compra.
        // Sin nombre del contacto, el RFC agrupa — salvo el genérico, que no identifica
        // a nadie: entonces cada alta se cuenta aparte.
        string Rfc(CfdiDescargado c) => clientes ? c.RfcReceptor : c.RfcEmisor;
        string? Nombre(CfdiDescargado c) => clientes ? c.NombreReceptor : c.NombreEmisor;

        var importe = ImporteIe(conImpuestos);
        // Lo cobrado se suma restando las notas de crédito.
        var todos = cfdis
            .Where(c => EsDe(clientes ? c.RfcEmisor : c.RfcReceptor, rfc) && !EsDe(Rfc(c), rfc))
            .GroupBy(c =>
            {
                // The RFC is uppercased so case variants of the same RFC fall into one group,
                // matching the case-insensitive EsDe.
                var rfcContacto = Rfc(c).ToUpperInvariant();
                var generico = CatalogoSat.RfcGenericos.Contains(rfcContacto);
                // Under a generic RFC each trimmed, uppercased name is its own group. Under any
                // other RFC the name part is always empty, so every name spelling merges into one
                // row.
                return (Rfc: rfcContacto, Alta: generico ? Nombre(c)?.Trim().ToUpperInvariant() ?? "" : "");
            })
            .Select(g => new FilaTop(
                g.Key.Rfc,
                g.OrderByDescending(c => c.Fecha).Select(Nombre).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                g.Sum(c => c.TipoComprobante == "E" ? -(importe(c) ?? 0m) : (importe(c) ?? 0m))))
            .OrderByDescending(f => f.Importe).ThenBy(f => f.Rfc, StringComparer.Ordinal)
            .ToList();

        // Only positive totals enter the ranking, at most TamanoTop of them. The rest includes
        // those beyond the cut and the zero or negative ones, so its sum can be below zero.
        var top = todos.Where(f => f.Importe > 0).Take(TamanoTop).ToList();
        // Lo cero o negativo se queda fuera del top: no son deudores. El resto se consolida.
        var resto = todos.Where(f => !top.Contains(f)).ToList();
        return new TopContrapartes(top, resto.Count, resto.Sum(f => f.Importe));
    }

    /// <summary>
    /// Traslados del periodo filtrados al RFC de la empresa: los que emitió cuentan como
    /// transportista, y con el RFC de la empresa como receptor, también como cliente.
    /// Respetan los usos elegidos y los estatus vigentes, igual que el resto del tablero: un traslado
    /// oculto o el que el SAT ya no tiene vigente no es el servicio "hecho o recibido".
    /// </summary>
    private async Task<(int Emitidos, int Recibidos)> ContarTrasladosAsync(
        int empresaId, string rfc, DateTime inicio, DateTime fin, UsosPorSentido usos, CancellationToken ct)
    {
        // The end of the period is inclusive, so the query uses the next midnight as an exclusive
        // limit. A transfer document stamped late on the last day still counts: for an end on day
        // 31, it counts anything before day 1 of the next month at 00:00.
        var limite = fin.Date.AddDays(1);
        var traslados = FiltrosCfdi.PorUsosCfdi(
            FiltrosCfdi.PorEstatus(
                _db.Cfdis.AsNoTracking().Where(c =>
                    c.EmpresaId == empresaId && c.TipoComprobante == "T" &&
                    c.Fecha >= inicio.Date && c.Fecha < limite &&
                    // Conocido no tiene datos; ErrorDescarga no es un traslado realizado.
                    c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga),
                EstatusCfdiFiltro.Vigentes),
            usos);

        // A transfer document whose issuer and receiver are both the company counts once in each
        // direction.
        var emitidos = await traslados.CountAsync(c => c.RfcEmisor == rfc, ct);
        var recibidos = await traslados.CountAsync(c => c.RfcReceptor == rfc, ct);
        return (emitidos, recibidos);
    }
}

/// <summary>
/// Filtro por uso del CFDI del tablero, por sentido: las emitidas y las recibidas tienen listas de
/// usos muy distintas.
/// </summary>
public sealed record UsosPorSentido(SeleccionLista Emitidas, SeleccionLista Recibidas)
{
    /// <summary>Sin restricción en ningún sentido; el valor por defecto del tablero.</summary>
    public static UsosPorSentido Todas { get; } = new(SeleccionLista.Todas, SeleccionLista.Todas);

    /// <summary>El mismo filtro en los dos sentidos (un uso que aplica a emitidas y recibidas por igual).</summary>
    public static UsosPorSentido Ambas(SeleccionLista s) => new(s, s);

    /// <summary>Ambos sentidos en "todos".</summary>
    public bool EsTodas => Emitidas.EsTodas && Recibidas.EsTodas;

    /// <summary>Ambos sentidos en "ninguno": el tablero no tiene nada que mostrar.</summary>
    public bool EsNinguna => Emitidas.EsNinguna && Recibidas.EsNinguna;

    /// <summary>
    /// <c>true</c> si las dos listas son la misma selección (incluido "todos" en los dos lados).
    /// Sirve para decidir una sola vez si algo aplica a ambos sentidos.
    /// </summary>
    public bool Iguales => Emitidas.Modo == Recibidas.Modo &&
        Emitidas.Valores.OrderBy(v => v, StringComparer.Ordinal)
            .SequenceEqual(Recibidas.Valores.OrderBy(v => v, StringComparer.Ordinal));
}
