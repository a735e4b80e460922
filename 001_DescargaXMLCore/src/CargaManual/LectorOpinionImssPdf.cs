/*
 * Recognizes a social-security compliance opinion only when the accent-free text contains both
 * "seguridad social" and "opinion del cumplimiento"; RFC, folio and date then come from the
 * original-chain reader and the verdict from the classifier.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.CargaManual;

/// <summary>Opinión del cumplimiento en materia de seguridad social. Su fecha es la de EMISIÓN del
/// documento.</summary>
public static class LectorOpinionImssPdf
{
    public static DatosDocumento? Leer(string texto)
    {
        if (TextoPdf.Plano(texto, quitarAcentos: true) is not { } norm
            || !norm.Contains("seguridad social") || !norm.Contains("opinion del cumplimiento")) return null;

        var cadena = LectorCadenaOriginalImss.Leer(texto);
        var (sentido, valor) = ClasificadorSentidoImss.Clasificar(texto);

        // An empty classified value leaves both Sentido and ValorSentido null instead of recording
        // an unrecognized verdict.
        return new DatosDocumento
        {
            Tipo = TipoDocumentoCargado.OpinionImss,
            Rfc = cadena.Rfc,
            Folio = cadena.Folio,
            Fecha = cadena.Fecha,
            Sentido = valor.Length > 0 ? sentido : null,
            ValorSentido = valor.Length > 0 ? valor : null,
        };
    }
}
