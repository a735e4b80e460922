using System;
using System.Globalization;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Un rango de meses que puede cruzar la frontera de año: "de mayo 2025 a abril 2026".
/// </summary>
/// <remarks>
/// Inmutable por construcción: un rango no se mueve, se construye desde entrada de usuario o por
/// transformaciones explícitas (<see cref="UnAnioAntes" />).
/// </remarks>
public readonly record struct RangoMeses(int AnioDesde, int MesDesde, int AnioHasta, int MesHasta)
{
    /// <summary>Tope de meses que acepta cualquier reporte mensual.</summary>
    public const int MaximoMeses = 24;

    /// <summary>Cantidad de meses del rango, inclusive en ambos extremos.</summary>
    public int Meses => (AnioHasta - AnioDesde) * 12 + MesHasta - MesDesde + 1;

    /// <summary>
    /// ¿El rango está bien formado y dentro de un tamaño razonable para ser servido?
    /// </summary>
    /// <remarks>
    /// Los meses tienen que venir normalizados (1..12); un mes fuera de rango no se "corrige", se
    /// rechaza.
    /// </remarks>
    public bool EsValido =>
        AnioDesde is >= 2000 and <= 2100 &&
        AnioHasta is >= 2000 and <= 2100 &&
        MesDesde is >= 1 and <= 12 &&
        MesHasta is >= 1 and <= 12 &&
        Meses is >= 1 and <= MaximoMeses;

    /// <summary>Primer día del rango.</summary>
    public DateTime Inicio => new(AnioDesde, MesDesde, 1);

    /// <summary>Último día del rango. La fecha es inclusiva.</summary>
    public DateTime Fin => new(AnioHasta, MesHasta, DateTime.DaysInMonth(AnioHasta, MesHasta));

    /// <summary>Días calendario de punta a punta.</summary>
    public int Dias => (Fin - Inicio).Days + 1;

    /// <summary>El mismo rango, un año en el pasado — la base del comparativo "vs año anterior".</summary>
    public RangoMeses UnAnioAntes() => new(AnioDesde - 1, MesDesde, AnioHasta - 1, MesHasta);

    /// <summary>Un solo mes.</summary>
    public static RangoMeses Mes(int anio, int mes) => new(anio, mes, anio, mes);

    /// <summary>Lee desde y hasta en formato <c>yyyy-MM</c>.</summary>
    /// <remarks>
    /// <c>null</c> si cualquiera de los dos extremos no se puede leer.
    /// </remarks>
    public static RangoMeses? Leer(string? desde, string? hasta)
    {
        if (!LeerMes(desde, out var anioDesde, out var mesDesde) ||
            !LeerMes(hasta, out var anioHasta, out var mesHasta))
        {
            return null;
        }

        // Order and bounds are not checked, so callers must test EsValido; a reversed range such
        // as 2026-04..2025-05 gives Meses = -10.
        return new RangoMeses(anioDesde, mesDesde, anioHasta, mesHasta);
    }

    private static bool LeerMes(string? texto, out int anio, out int mes)
    {
        // Out parameters must be set even on failure, so a failed read leaves zeros.
        anio = mes = 0;

        // Null becomes empty, and outer spaces are ignored. A full date like "2025-05-01" splits
        // into three parts and fails.
        var partes = (texto ?? "").Trim().Split('-');

        // NumberStyles.None rejects signs, inner spaces and separators. Only the year must have
        // four digits, so "2025-5" and "2025-005" both read as May, and a month of 13 is accepted
        // here.
        return partes.Length == 2 &&
               partes[0].Length == 4 &&
               int.TryParse(partes[0], NumberStyles.None, CultureInfo.InvariantCulture, out anio) &&
               int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out mes);
    }

    /// <summary>El rango entero en una línea: <c>yyyy-MM..yyyy-MM</c>.</summary>
    public override string ToString() => $"{AnioDesde:D4}-{MesDesde:D2}..{AnioHasta:D4}-{MesHasta:D2}";

    /// <summary>Valor del "desde": <c>yyyy-MM</c>.</summary>
    public string DesdeTexto => $"{AnioDesde:D4}-{MesDesde:D2}";

    /// <summary>Valor del "hasta": <c>yyyy-MM</c>. Ver <see cref="DesdeTexto" />.</summary>
    public string HastaTexto => $"{AnioHasta:D4}-{MesHasta:D2}";
}
