/*
 * Builds the filter for an hours report from two optional yyyy-MM-dd texts, falling back to the
 * first of the current month and today, and declares the total and detail row records the report
 * returns.
 */
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Despacho;

public sealed record FiltroHoras(DateOnly Desde, DateOnly Hasta)
{
    public int? UsuarioId { get; init; }
    public int? EquipoId { get; init; }

    /// <summary>Rango inclusivo de fechas en texto (yyyy-MM-dd). Si vienen al revés, las intercambia.</summary>
    public static FiltroHoras Crear(string? desde, string? hasta, DateOnly hoy)
    {
        var d = Fecha(desde) ?? new DateOnly(hoy.Year, hoy.Month, 1);
        var h = Fecha(hasta) ?? hoy;
        // Swapping keeps Desde no later than Hasta, so a reversed pair still covers the same
        // inclusive range.
        return d <= h ? new FiltroHoras(d, h) : new FiltroHoras(h, d);
    }

    /// <summary>
    /// Null, empty or any other format yields null, which makes Crear use its default.
    /// </summary>
    private static DateOnly? Fecha(string? texto) =>
        DateOnly.TryParseExact(texto, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var f) ? f : null;
}

public sealed record TotalHoras(string Nombre, string Detalle, decimal Horas, int Capturas);

public sealed record DetalleHora(DateOnly Fecha, string Rfc, string RazonSocial, string Pendiente,
    string Tipo, string Usuario, decimal Horas, string Nota, string? Equipo = null);
