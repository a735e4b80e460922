/*
 * Builds the table that compares declared income against downloaded XML as one TablaPdf model,
 * which feeds both the PDF and the Excel output. Armar stacks a row of declaration states, amount
 * rows from Importes and count rows from Conteos. Every row passes through Fila, so each has a
 * concept cell, one cell per entry of r.Meses and a final total cell. ArmarResoluciones builds a
 * separate table of explained differences. The text helpers (Pesos, FechaNota, Atribucion,
 * TextoEstado) format the cell contents.
 */
using System.Globalization;
using System.Linq;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Pdf;

namespace DescargaXML.Core.Reportes;

/// <summary>Fuente única de la tabla del documento de ingresos: el PDF y Excel se arman desde un mismo modelo.</summary>
public static class TablaIngresosDeclarados
{
    /// <summary>Concepto: el más largo — "Vehículos empleados por el contribuyente, personales y familiares".</summary>
    public const double PesoConcepto = 3.9;
    /// <summary>
    /// The weights are passed to TablaPdf in column order: concept, each month, total.
    /// </summary>
    public const double PesoMes = 1.67;
    public const double PesoTotal = 2.1;

    /// <summary>Punto: doce columnas de importes más la del concepto caben en la página carta con márgenes de 0,5 cm.</summary>
    public const double TamanoFuentePdf = 6.5;

    /// <summary>Ancho mínimo del concepto en Excel, para que ninguno quede cortado.</summary>
    public const double AnchoConceptoExcel = 44;

    /// <summary>
    /// These become the month headers, so each result must carry one MesIngresos per label, or the
    /// cells shift against the headers.
    /// </summary>
    public static readonly string[] Meses = MesesEspanol.Abreviados;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A Leido month shows whether its declaration is complementary, and any unlisted state gives
    /// an empty string.
    /// </summary>
    public static string TextoEstado(MesIngresos m) => m.Estado switch
    {
        EstadoMesIngresos.Leido => m.Declaracion.Complementaria ? "Complementaria" : "Normal",
        EstadoMesIngresos.Futuro => "—",
        EstadoMesIngresos.SinDeclaracion => "Sin declaración",
        EstadoMesIngresos.SinPdf => "Sin PDF",
        EstadoMesIngresos.SinLeer => "Sin leer",
        EstadoMesIngresos.PersonaFisica => "Sin leer: persona física",
        EstadoMesIngresos.SinSeccion => "Sin sección de ISR",
        EstadoMesIngresos.NoCuadra => "No cuadra",
        _ => ""
    };

    /// <summary>Para Excel, que no necesita decir «Complementaria» en trece columnas.</summary>
    public static string TextoEstadoCorto(MesIngresos m)
        => m.Estado == EstadoMesIngresos.Leido && m.Declaracion.Complementaria ? "Compl." : TextoEstado(m);

    public static TablaPdf Armar(ResultadoIngresosDeclarados r)
    {
        // The first row holds only status text, and its total cell is empty because Fila receives
        // null.
        var filas = new List<IReadOnlyList<Celda>>
        {
            Fila("Declaración", r.Meses.Select(m => new Celda(TextoEstadoCorto(m))).ToList(), null),
            Importes("Ingresos nominales facturados", r.Meses, m => m.Facturados, enteros: true)
        };

        // Months that are not Leido get a blank cell in these concept rows.
        foreach (var concepto in r.ConceptosDisminuir)
            filas.Add(Importes($"(−) {concepto}", r.Meses,
                m => m.Estado == EstadoMesIngresos.Leido ? m.Disminuir.GetValueOrDefault(concepto) : null, enteros: true));
        foreach (var concepto in r.ConceptosAdicionales)
            filas.Add(Importes($"(+) {concepto}", r.Meses,
                m => m.Estado == EstadoMesIngresos.Leido ? m.Adicionales.GetValueOrDefault(concepto) : null, enteros: true));

        filas.Add(Importes("Ingresos nominales", r.Meses, m => m.Nominales, enteros: true));
        // Monthly cells show the XML total for any state other than the enum default, but the
        // total uses TotalXml. For example, January at 100 with a Diferencia and February at 50
        // without one show 100 and 50, while the total is 100.
        filas.Add(Importes("Facturados según XML", r.Meses,
            m => m.Estado != default(EstadoMesIngresos) ? m.Xml.Facturados : null, enteros: false, m => TotalXml(m)));
        filas.Add(Importes("Diferencia (XML − declaración)", r.Meses, m => m.Diferencia, enteros: false));
        filas.Add(Importes("Diferencia (XML − ingresos nominales)", r.Meses, m => m.DiferenciaNominales, enteros: false));
        filas.Add(Conteos("Facturas vigentes: declaración", r.Meses, m => m.FacturasVigentesDeclaradas));
        filas.Add(Conteos("Facturas vigentes: XML", r.Meses, m => m.Estado != default(EstadoMesIngresos) ? m.Xml.Vigentes : null));
        // This row appears only when at least one month has a CFDI without an exchange rate.
        if (r.Meses.Any(m => m.Xml.SinTipoCambio > 0))
            filas.Add(Conteos("CFDI sin tipo de cambio", r.Meses, m => m.Estado != default(EstadoMesIngresos) ? m.Xml.SinTipoCambio : null));

        var encabezados = new List<string> { "Concepto" };
        encabezados.AddRange(Meses);
        encabezados.Add("Total");
        // Every column except the concept column is flagged as an amount.
        var importe = encabezados.Select((_, i) => i > 0).ToList();
        var pesos = encabezados.Select((_, i) => i == 0 ? PesoConcepto : i == encabezados.Count - 1 ? PesoTotal : PesoMes).ToList();
        return new TablaPdf("Ingresos declarados vs XML",
            $"{r.Rfc} · {r.RazonSocial} · ejercicio {r.Ejercicio} · importes en MXN",
            encabezados, importe, filas, pesos, TamanoFuentePdf, Totalizable: true, AnchoPrimeraColumnaExcel: AnchoConceptoExcel);
    }

    /// <summary>
    /// A missing total becomes an empty cell, so all rows keep the same length.
    /// </summary>
    private static IReadOnlyList<Celda> Fila(string concepto, IReadOnlyList<Celda> meses, Celda? total)
    {
        var lista = new List<Celda> { new(concepto) };
        lista.AddRange(meses);
        lista.Add(total ?? new Celda(""));
        return lista;
    }

    private static IReadOnlyList<Celda> Importes(string concepto, IReadOnlyList<MesIngresos> meses,
        Func<MesIngresos, decimal?> valor, bool enteros, Func<IEnumerable<MesIngresos>, decimal?>? totalDe = null)
    {
        // Rows built with enteros use N0 and show whole pesos, while the others use N2 and show
        // cents.
        var formato = enteros ? "N0" : "N2";
        // A null becomes a text-only empty cell, and any other value keeps its raw decimal next to
        // the formatted text.
        var celdas = meses.Select(valor).ToList().Select(v => v is null ? new Celda("") : new Celda(Pesos(v.Value, formato), v.Value)).ToList();
        // Without totalDe, the total is the plain sum of the non-null monthly values.
        var total = totalDe is null ? Total(meses, valor) : totalDe(meses);
        return Fila(concepto, celdas, total is null ? null : new Celda(Pesos(total.Value, formato), total.Value));
    }

    public static decimal? Total(IEnumerable<MesIngresos> meses, Func<MesIngresos, decimal?> valor)
    {
        var v = meses.Select(valor).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // When all months are null, the result is null, so the total cell stays blank instead of
        // showing $0.
        return v.Count == 0 ? null : v.Sum();
    }

    /// <summary>Suma solo los meses donde sí se alcanzó a comparar, igual que la fila «Diferencia (XML − declaración)» de la tabla.</summary>
    public static decimal? TotalXml(IEnumerable<MesIngresos> meses)
        => Total(meses, m => m.Diferencia is null ? null : m.Xml.Facturados);

    public static string TextoResolucion(EstadoResolucionMes e) => e switch
    {
        EstadoResolucionMes.Abierto => "Pendiente abierto",
        EstadoResolucionMes.Resuelto => "Resuelto",
        _ => "Sin evaluar"
    };

    /// <summary>dd/mm/aaaa en hora de México, para las que el usuario lee y escribe en su zona.</summary>
    public static string FechaNota(DateTime? utc)
        => utc is null ? "" : HoraMexico.DesdeUtc(utc.Value).ToString("dd/MM/yyyy", Inv);

    public static string Pesos(decimal v, string formato = "N2")
        => (Math.Round(v, 2) < 0 ? "-" : "") + "$" + Math.Abs(v).ToString(formato, Inv);

    /// <summary>«— Nombre, dd/mm/aaaa», de quién resolvió la diferencia y cuándo. Cadena vacía si nadie la resolvió.</summary>
    public static string Atribucion(string? usuario, DateTime? utc)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(usuario)) partes.Add(usuario.Trim());
        var fecha = FechaNota(utc);
        if (fecha.Length > 0) partes.Add(fecha);
        // The user is trimmed and joined to the date with ", ", and a date alone gives "—
        // dd/mm/aaaa".
        return partes.Count == 0 ? "" : "— " + string.Join(", ", partes);
    }

    /// <summary>Hoja «Resoluciones» del Excel y anexo del PDF. Null cuando no hay ninguna evaluada.</summary>
    public static TablaPdf? ArmarResoluciones(ResultadoIngresosDeclarados r)
    {
        // Returning null lets callers skip the «Resoluciones» sheet and the PDF annex.
        if (r.Resoluciones.Count == 0)
            return null;

        // Rows are ordered by month number, and the Diferencia cell also carries its raw value.
        var filas = r.Resoluciones.OrderBy(x => x.Mes).Select(x => (IReadOnlyList<Celda>)new List<Celda>
        {
            new(MesesEspanol.Completo(x.Mes)),
            new(Pesos(x.Diferencia), x.Diferencia),
            new(TextoResolucion(x.Estado)),
            new(x.Nota ?? ""),
            new(x.Usuario ?? ""),
            new(FechaNota(x.FechaUtc))
        }).ToList();
        var encabezados = new List<string> { "Mes", "Diferencia", "Estado", "Nota", "Resuelto por", "Fecha" };
        // Only the Diferencia column is an amount.
        var importe = new List<bool> { false, true, false, false, false, false };
        // The note column gets the largest weight, and this table uses font size 8.
        var pesos = new List<double> { 1.4, 1.6, 1.7, 6, 2, 1.3 };
        return new TablaPdf("Diferencias explicadas",
            $"{r.Rfc} · {r.RazonSocial} · ejercicio {r.Ejercicio} · ingresos nominales vs XML",
            encabezados, importe, filas, pesos, 8, Totalizable: true);
    }

    private static IReadOnlyList<Celda> Conteos(string concepto, IReadOnlyList<MesIngresos> meses, Func<MesIngresos, int?> valor)
    {
        var valores = meses.Select(valor).ToList();
        // Counts use N0 with the invariant culture, so 1200 prints "1,200".
        var celdas = valores.Select(v => v is null ? new Celda("") : new Celda(v.Value.ToString("N0", Inv), v.Value)).ToList();
        var conValor = valores.Where(v => v is not null).Select(v => v!.Value).ToList();
        // The total is the sum of the non-null counts, and it is left blank when every month is
        // null.
        return Fila(concepto, celdas, conValor.Count == 0 ? null : new Celda(conValor.Sum().ToString("N0", Inv), conValor.Sum()));
    }
}
