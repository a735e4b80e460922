/*
 * Turns the SAT's JSON reply for a compliance opinion into a ResultadoOpinion: either a failure at
 * step 6 with a message, or a success with the normalized PDF, status, value and folio. The checks
 * run in order: the reply must be a JSON object, must not be an explicit refusal, must carry a
 * decodable PDF, and must give a Validaciones object with Estatus or Valor.
 */
using System.Text.Json;

namespace DescargaXML.Core.PortalSat;

/// <summary>Lee la respuesta del SAT con el acuse de la opinión: el PDF codificado en base64, el estatus y el
/// valor de la opinión y su folio.</summary>
public static class LectorRespuestaOpinion
{
    /// <summary>
    /// Every failure this reader returns reports this step.
    /// </summary>
    private const int PasoObtenerOpinion = 6;

    public static ResultadoOpinion Leer(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (Exception ex) when (ex is JsonException or ArgumentNullException)
        {
            return ResultadoOpinion.Fallo(PasoObtenerOpinion, "Respuesta del SAT ilegible.");
        }

        using (doc)
        {
            JsonElement raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return ResultadoOpinion.Fallo(PasoObtenerOpinion, "Respuesta del SAT ilegible.");

            // Only an explicit false counts as a refusal; a missing Respuesta, or an Exito that is
            // true or not boolean, goes on to the PDF checks.
            if (raiz.TryGetProperty("Respuesta", out JsonElement respuesta)
                && respuesta.ValueKind == JsonValueKind.Object
                && respuesta.TryGetProperty("Exito", out JsonElement exito) && exito.ValueKind == JsonValueKind.False)
            {
                string? razon = Texto(respuesta, "Mensaje");
                return ResultadoOpinion.Fallo(PasoObtenerOpinion,
                    string.IsNullOrEmpty(razon) ? "El SAT no entregó la opinión." : razon);
            }

            byte[]? pdf = null;
            string? codificado = Texto(raiz, "ContenidoBase64");
            if (!string.IsNullOrEmpty(codificado))
            {
                // Bad base64 throws FormatException, which is swallowed so the reply ends as the
                // invalid-PDF failure below.
                try { pdf = ValidadorPdf.Normalizar(Convert.FromBase64String(codificado)); }
                catch (FormatException) { }
            }
            // Sin PDF legible no hay acuse que guardar.
            if (pdf is null)
                return ResultadoOpinion.Fallo(PasoObtenerOpinion, "El SAT no entregó un PDF válido.");

            if (!raiz.TryGetProperty("Validaciones", out JsonElement validaciones) || validaciones.ValueKind != JsonValueKind.Object)
                return ResultadoOpinion.Fallo(PasoObtenerOpinion, "El SAT no indicó el sentido de la opinión.");

            string? estatus = Texto(validaciones, "Estatus");
            string? valor = Texto(validaciones, "Valor");
            // One of the two fields is enough; Folio is optional and may come back null.
            if (string.IsNullOrEmpty(estatus) && string.IsNullOrEmpty(valor))
                return ResultadoOpinion.Fallo(PasoObtenerOpinion, "El SAT no indicó el sentido de la opinión.");

            return ResultadoOpinion.Ok(pdf, estatus, valor, Texto(validaciones, "Folio"));
        }
    }

    private static string? Texto(JsonElement objeto, string nombre)
    {
        // A missing or non-string property yields null, so a numeric Folio is read as absent. A
        // value of only spaces trims to empty, which the callers' IsNullOrEmpty checks treat as
        // missing.
        if (!objeto.TryGetProperty(nombre, out JsonElement valor) || valor.ValueKind != JsonValueKind.String)
            return null;
        return valor.GetString()?.Trim();
    }
}
