namespace DescargaXML.PortalSat;

using DescargaXML.Core.PortalSat;
using System.Text.Json;

/// <summary>
/// Lee la respuesta de <c>GeneraConstanciaMensual</c>, que viaja en un JSON: el visor responde así
/// hasta cuando la constancia no se puede hacer. El <c>codigo</c> decide si se autoriza la descarga.
/// </summary>
internal static class LectorRespuestaOpinionImss
{
    /// <summary>El código con el que la respuesta autoriza la descarga.</summary>
    private const int CodigoOk = 0;

    /// <summary>
    /// Returns default (both fields null) when the body is not JSON, is not an object or has no
    /// codigo. A rejection always carries a message, so callers can tell the two apart.
    /// </summary>
    public static Respuesta Leer(string cuerpo)
    {
        try
        {
            using var documento = JsonDocument.Parse(cuerpo, new()
            {
                AllowTrailingCommas = true
            });
            if (documento.RootElement.ValueKind != JsonValueKind.Object) return default;

            // Keys match case-insensitively. If two keys differ only in case, the first one wins.
            var campos = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var propiedad in documento.RootElement.EnumerateObject())
                campos.TryAdd(propiedad.Name, propiedad.Value);
            if (!campos.TryGetValue("codigo", out var codigoElemento)) return default;
            var mensaje = campos.TryGetValue("mensaje", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;

            // Accepts the number 0 or the string "0" with surrounding spaces trimmed. A string
            // like "00" is not accepted.
            var codigo = codigoElemento.ValueKind == JsonValueKind.Number
                ? codigoElemento.TryGetInt32(out var n) && n == CodigoOk
                : codigoElemento.ValueKind == JsonValueKind.String &&
                    codigoElemento.GetString()?.Trim() == CodigoOk.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!codigo)
                return new(null, string.IsNullOrWhiteSpace(mensaje)
                    ? "El Buzón rechazó la descarga sin mensaje."
                    : mensaje);

            var documentoB64 = campos.TryGetValue("documento", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString()
                : null;
            // An authorized answer with no document still reports the server's message when there
            // is one.
            if (string.IsNullOrWhiteSpace(documentoB64))
                return new(null, mensaje ?? "El Buzón respondió sin documento.");

            byte[] bytes;
            try
            {
                // Invalid base64 throws FormatException, which becomes a rejection message rather
                // than an exception.
                bytes = Convert.FromBase64String(documentoB64);
            }
            catch (FormatException)
            {
                return new(null, "El documento del Buzón no es base64 válido.");
            }
            // The returned bytes are the ones Normalizar gives back, not the raw decoded ones.
            // Null means they are not a PDF.
            var pdf = ValidadorPdf.Normalizar(bytes);
            return pdf is null
                ? new(null, "El documento del Buzón no es un PDF.")
                : new(pdf, null);
        }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// El documento decodificado, o — cuando la descarga se rechaza pese a la respuesta válida — el
    /// mensaje del rechazo.
    /// </summary>
    internal readonly record struct Respuesta(byte[]? Pdf, string? Mensaje);
}
