/*
 * Builds the printed representation of a CFDI as PDF bytes. ConstruirDocumento creates a document
 * with one section, picks a layout by voucher type and fills that section, and Generar passes the
 * result to PdfBase for rendering. Two helpers also build the SAT verification string for the QR
 * code and the original chain text of the stamp complement.
 */
using System.Globalization;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Pdf.Cfdi;
using MigraDocCore.DocumentObjectModel;

namespace DescargaXML.Core.Pdf;

/// <summary>Genera el PDF de un CFDI (representación impresa), en ingreso/pago/nómina.</summary>
public static class GeneradorPdfCfdi
{
    private const string UrlVerificacion = "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx";

    /// <summary>Cadena del código de barras QR para verificar el CFDI ante el SAT.</summary>
    public static string UrlQr(CfdiCompleto c)
    {
        var sello = c.Timbre.SelloCfd;
        // Keeps the last eight characters of the seal, and a seal of eight or fewer characters is
        // used whole.
        var ultimos8 = sello.Length <= 8 ? sello : sello[^8..];
        // Pads the total to ten integer digits and six decimals with a '.' separator, so 1234.5
        // becomes "0000001234.500000".
        var total = c.Total.ToString("0000000000.000000", CultureInfo.InvariantCulture);
        return $"{UrlVerificacion}?id={c.Timbre.Uuid}&re={Uri.EscapeDataString(c.RfcEmisor)}&rr={Uri.EscapeDataString(c.RfcReceptor)}&tt={total}&fe={ultimos8}";
    }

    /// <summary>Cadena original del complemento de timbre.</summary>
    public static string CadenaOriginalTimbre(TimbreCfdi t)
        => $"||1.1|{t.Uuid}|{t.FechaTimbrado.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)}|{t.RfcProvCertif}|{t.SelloCfd}|{t.NoCertificadoSat}||";

    public static byte[] Generar(CfdiCompleto c) => PdfBase.Renderizar(ConstruirDocumento(c));

    internal static Document ConstruirDocumento(CfdiCompleto c)
    {
        var doc = EstiloCfdi.NuevoDocumento("CFDI " + c.Timbre.Uuid);
        var section = EstiloCfdi.NuevaSeccion(doc);
        switch (c.TipoComprobante)
        {
            // A "P" or "N" voucher whose complement is null falls through to the income layout.
            case "P" when c.Pagos is not null: FormatoPago.Construir(section, c); break;
            case "N" when c.Nomina is not null: FormatoNomina.Construir(section, c); break;
            default: FormatoIngreso.Construir(section, c); break;
        }
        return doc;
    }
}
