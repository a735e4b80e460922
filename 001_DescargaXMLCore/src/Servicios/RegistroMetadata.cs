using System.Globalization;

namespace DescargaXML.Core.Servicios;

/// <summary>Una fila del paquete de metadatos del SAT.</summary>
public sealed record RegistroMetadata(
    string Uuid, string RfcEmisor, string RfcReceptor, DateTime FechaEmision, decimal Monto,
    Dominio.EstadoComprobante Estatus, DateTime? FechaCancelacion = null, string? EfectoComprobante = null);

/// <summary>Resultado de leer un archivo de metadatos: las filas válidas y cuántas se omitieron.</summary>
public sealed record ResultadoLecturaMetadata(IReadOnlyList<RegistroMetadata> Registros, int FilasOmitidas);

/// <summary>
/// Lee los paquetes de metadatos del SAT.
///
/// Los archivos de metadatos llevan encabezado, así que se leen por NOMBRE de columna y no por
/// posición: da lo mismo que el SAT cambie el orden o anexe columnas más adelante. Si faltan las
/// columnas obligatorias, se usa el layout posicional oficial del SAT.
/// </summary>
public static class LectorPaqueteMetadata
{
    // Columnas sin las cuales no hay nada que hacer: sirven para saber qué comprobantes del CFDI ya
    // se tienen descargados y cuáles son nuevos.
    private static readonly string[] Obligatorias = { "Uuid", "RfcEmisor", "RfcReceptor", "FechaEmision", "Monto", "Estatus" };

    // Posiciones del layout oficial del SAT para archivos SIN encabezado.
    private static readonly IReadOnlyDictionary<string, int> PosicionesSat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["Uuid"] = 0, ["RfcEmisor"] = 1, ["RfcReceptor"] = 3, ["FechaEmision"] = 6,
        ["Monto"] = 8, ["EfectoComprobante"] = 9, ["Estatus"] = 10, ["FechaCancelacion"] = 11,
    };

    /// <summary>Lee el texto del archivo y devuelve las filas válidas más el conteo de las omitidas (task 3.5).</summary>
    public static ResultadoLecturaMetadata Leer(string contenidoTexto)
    {
        // Blank lines are dropped here, but lines holding only "\r" survive and are skipped inside
        // the loop.
        var lineas = contenidoTexto.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var registros = new List<RegistroMetadata>();
        if (lineas.Length == 0) return new ResultadoLecturaMetadata(registros, 0);

        // The first line is taken as the header only when it looks like one; otherwise it is data
        // and the SAT positional layout applies from the first line.
        bool conEncabezado = EsEncabezado(lineas[0]);
        var columnas = conEncabezado ? Columnas(lineas[0]) : PosicionesSat;
        int omitidas = 0;
        for (int i = conEncabezado ? 1 : 0; i < lineas.Length; i++)
        {
            string linea = lineas[i].TrimStart('\uFEFF').TrimEnd('\r');
            if (linea.Length == 0) continue;
            string[] celdas = linea.Split('~');
            try
            {
                // An unparseable cancellation date becomes null; it does not drop the row.
                string? cancelacion = CeldaOpcional("FechaCancelacion", columnas, celdas);
                // Estatus "0" means Cancelado and any other value, even empty, means Vigente.
                // Short rows (IndexOutOfRange) and bad dates or amounts (FormatException) are
                // counted as skipped.
                registros.Add(new RegistroMetadata(
                    Uuid: Celda("Uuid", columnas, celdas),
                    RfcEmisor: Celda("RfcEmisor", columnas, celdas),
                    RfcReceptor: Celda("RfcReceptor", columnas, celdas),
                    FechaEmision: DateTime.Parse(Celda("FechaEmision", columnas, celdas), CultureInfo.InvariantCulture),
                    Monto: decimal.Parse(Celda("Monto", columnas, celdas), CultureInfo.InvariantCulture),
                    Estatus: Celda("Estatus", columnas, celdas) == "0" ? Dominio.EstadoComprobante.Cancelado : Dominio.EstadoComprobante.Vigente,
                    FechaCancelacion: cancelacion is not null && DateTime.TryParse(cancelacion, CultureInfo.InvariantCulture, DateTimeStyles.None, out var canc) ? canc : null,
                    EfectoComprobante: CeldaOpcional("EfectoComprobante", columnas, celdas)));
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException)
            {
                omitidas++; // renglón mal formado: se omite sin frenar el resto (task 3.5)
            }
        }
        return new ResultadoLecturaMetadata(registros, omitidas);
    }

    /// <summary>
    /// ¿La primera línea es un encabezado y no una fila de datos? Se requiere más de UNA columna
    /// y que una de ellas se llame "Uuid".
    /// </summary>
    public static bool EsEncabezado(string primeraLinea)
    {
        var nombres = Nombres(primeraLinea);
        // A single-cell line is never a header, even when it reads "Uuid".
        return nombres.Length > 1 && nombres.Contains("Uuid", StringComparer.OrdinalIgnoreCase);
    }

    // Nombre de columna → índice. Sin las columnas obligatorias se cae al layout oficial del SAT.
    private static IReadOnlyDictionary<string, int> Columnas(string encabezado)
    {
        var nombres = Nombres(encabezado);
        var columnas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < nombres.Length; i++)
            columnas.TryAdd(nombres[i], i);
        // If even one required name is missing, every column, optional ones included, uses the SAT
        // positions.
        return Obligatorias.All(columnas.ContainsKey) ? columnas : PosicionesSat;
    }

    // El encabezado puede traer el BOM UTF-8 pegado al primer nombre.
    private static string[] Nombres(string linea) =>
        linea.TrimStart('\uFEFF').TrimEnd('\r').Split('~').Select(n => n.Trim()).ToArray();

    // Celda obligatoria por nombre: si no existe, la fila se da por mal formada.
    private static string Celda(string nombre, IReadOnlyDictionary<string, int> columnas, string[] celdas) =>
        celdas[columnas[nombre]].Trim();

    // Celda opcional por nombre. Un vacío o una celda que ni existe devuelven null.
    private static string? CeldaOpcional(string nombre, IReadOnlyDictionary<string, int> columnas, string[] celdas) =>
        columnas.TryGetValue(nombre, out var indice) && indice < celdas.Length && celdas[indice].Trim() is { Length: > 0 } v ? v : null;
}
