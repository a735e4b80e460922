/*
 * Records that carry what is read from an accounting system: companies, suppliers, GUID lookup
 * results and a base's identity. The identity record has static helpers that trim GUID, RFC and
 * name text. Each helper turns blank or null input into null.
 */
namespace DescargaXML.Core.Servicios;

public sealed record EmpresaContable(string Nombre, string? Alias);

public sealed record ProveedorContable(string Base, string Codigo, string Rfc, bool Extranjero, string? IdFiscal, string? NombreExtranjero, string? Pais, bool Baja);

public sealed record ResultadoGuidContable(EstadoGuidContable Estado, string? Guid);

public sealed record IdentidadBaseContable(EstadoIdentidadBase Estado, string? GuidDsl, string? Rfc, string? Nombre)
{
    public static IdentidadBaseContable SinLectura(EstadoIdentidadBase estado) => new(estado, null, null, null);

    public static string? NormalizarGuid(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var t = texto.Trim();
        // Text that parses as a GUID comes back as lowercase hyphenated digits, so braced input
        // loses its braces. Text that does not parse comes back trimmed but otherwise unchanged.
        return Guid.TryParse(t, out var g) ? g.ToString("D").ToLowerInvariant() : t;
    }

    public static string? NormalizarRfc(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim().ToUpperInvariant();

    public static string? NormalizarNombre(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}

public readonly record struct PeriodoContable(int Anio, int Periodo);
