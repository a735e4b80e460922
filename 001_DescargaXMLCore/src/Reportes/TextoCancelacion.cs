using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Forma textual de cuándo y por qué se canceló un CFDI, compartida por las salidas
/// descargables: las columnas de los reportes y la hoja de detalle del XLSX.
///
/// <para><b>Pieza única.</b> Una cancelación sin fecha del SAT se fecha con el momento en que se
/// detectó, y así se indica.</para>
///
/// <para>Todo devuelve <c>null</c> para los CFDIs vigentes, que llevan celdas vacías.</para>
/// </summary>
public static class TextoCancelacion
{
    /// <summary>
    /// Motivo de cancelación deducido de una sustitución: lleva el código <c>01</c> y va SIEMPRE
    /// marcado como deducido, porque el SAT no lo informa.
    /// </summary>
    public const string MotivoDeducido = "01 (deducido)";

    /// <summary>
    /// Invariant culture keeps the slashes in dd/MM/yyyy literal, whatever the server culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>«02/06/2026 (SAT)» o «… (detectada)»; <c>null</c> si sigue vigente.</summary>
    public static string? Fecha(CfdiDescargado c)
    {
        // Also returns null when the CFDI is cancelled but neither date is known, which leaves the
        // cell empty.
        if (!c.EsCancelado) return null;
        // The SAT date is printed as stored. The detection instant is UTC and goes through
        // HoraMexico.DesdeUtc first, so the day shown can differ from the UTC day.
        return c.FechaCancelacionSat is DateTime sat
            ? sat.ToString("dd/MM/yyyy", Inv) + " (SAT)"
            : c.FechaDeteccionCancelacionUtc is DateTime d
                ? HoraMexico.DesdeUtc(d).ToString("dd/MM/yyyy", Inv) + " (detectada)"
                : null;
    }

    /// <summary>«Cancelado el 02/06/2026 (SAT)»; <c>null</c> si sigue vigente.</summary>
    public static string? Frase(CfdiDescargado c)
    {
        if (!c.EsCancelado) return null;
        // The detected form has no suffix because its wording already says the cancellation was
        // detected.
        return c.FechaCancelacionSat is DateTime sat
            ? "Cancelado el " + sat.ToString("dd/MM/yyyy", Inv) + " (SAT)"
            : c.FechaDeteccionCancelacionUtc is DateTime d
                ? "Cancelación detectada el " + HoraMexico.DesdeUtc(d).ToString("dd/MM/yyyy", Inv)
                : null;
    }

    /// <summary>«01 (deducido)» si hay sustitución; <c>null</c> si no hay de dónde deducir.</summary>
    public static string? Motivo(CfdiDescargado c, InfoSustitucion? info)
        => c.EsCancelado && info is { SustituidoPor.Count: > 0 } ? MotivoDeducido : null;

    /// <summary>UUIDs del reemplazo, separados por «, »; vacío si no hay.</summary>
    public static string SustituidoPor(InfoSustitucion? info)
        => info is null ? "" : string.Join(", ", info.SustituidoPor.Select(s => s.Uuid));
}
