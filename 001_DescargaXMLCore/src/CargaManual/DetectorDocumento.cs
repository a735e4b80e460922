using DescargaXML.Core.Declaraciones;

namespace DescargaXML.Core.CargaManual;

/// <summary>Detecta el tipo, el RFC y el ejercicio/periodo de un documento del portal SAT a partir de su
/// texto: ejecuta los lectores de más específico a más general, devolviendo el primero que reconoce el
/// documento.</summary>
public static class DetectorDocumento
{
    // Orden de preferencia ante posibles ambigüedades: más específico primero.
    private static readonly Func<string, DatosDocumento?>[] Lectores =
    {
        LectorAcuseContabilidadPdf.Leer,
        LectorOpinionImssPdf.Leer,
        LectorOpinionSatPdf.Leer,
        LectorConstanciaPdf.Leer,
        LectorDeclaracionPdf.Leer,
    };

    /// <summary>Detecta el tipo desde los bytes del PDF. Si es el acuse de una declaración mensual y el texto no
    /// trajo el importe a cargo, se extrae de los bytes; un fallo en esa extracción se ignora.</summary>
    public static DatosDocumento Detectar(byte[] pdf)
    {
        // Detection always runs on the extracted plain text first; the PDF bytes are read again
        // only for a missing amount.
        var d = Detectar(Core.CargaManual.TextoPdf.Plano(pdf));
        if (d.Tipo == TipoDocumentoCargado.DeclaracionMensual
            && d.DocumentoDeclaracion == Dominio.TipoDocumentoDeclaracion.Acuse
            && d.ImporteACargo == null)
        {
            // Any exception here leaves ImporteACargo null, so a bad amount never stops the
            // document from being classified.
            try { d.ImporteACargo = LectorAcuseDeclaracion.ImporteTotalAPagar(pdf); } catch { }
        }
        return d;
    }

    public static DatosDocumento Detectar(string texto)
    {
        // Empty input returns an empty DatosDocumento, the same result as an unrecognized
        // document, never null.
        if (string.IsNullOrWhiteSpace(texto)) return new DatosDocumento();
        foreach (var lector in Lectores)
        {
            var d = lector(texto);
            // The first reader that returns non-null wins, so reordering Lectores changes how
            // overlapping documents are classified.
            if (d != null) return d;
        }
        return new DatosDocumento();
    }
}
