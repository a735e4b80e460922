using System.Linq;
using System.Text.RegularExpressions;
using DescargaXML.Core.ContabilidadElectronica;

namespace DescargaXML.Core.CargaManual;

/// <summary>Acuse de recibo o de rechazo de una <b>contabilidad electrónica</b> (catálogo, balanza, etc.), leído
/// de su PDF o de su acuse TXT, que es el mismo texto sin formato.
///
/// Se reconoce por sus rótulos («contabilidad electrónica» + «Acuse de ...») y de él se leen el folio, el RFC,
/// el ejercicio y periodo, el nombre y tipo de archivo, el tipo de envío, el motivo, el estatus y la fecha.</summary>
public static class LectorAcuseContabilidadPdf
{
    private const RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>Folio del acuse.</summary>
    private static readonly Regex Folio = new(@"Folio:\s*(\d{10,30})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Rfc = new(@"RFC del Contribuyente:\s*([A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3})", Op);
    private static readonly Regex Periodo = new(@"Periodo:\s*(\d{4})\s*-\s*(\d{1,2})", Op);
    private static readonly Regex Archivo = new(@"Nombre del Archivo:\s*(\S+)", Op);
    /// <summary>
    /// The lazy capture ends at the next label, so if "Tipo de Envío:" is missing, TipoArchivo
    /// stays unset. Motivo depends on "Estatus:" in the same way.
    /// </summary>
    private static readonly Regex TipoArchivo = new(@"Tipo de Archivo:\s*(.+?)\s+Tipo de Env[ií]o:", Op);
    /// <summary>Tipo de Envío: «Normal»/«Complementario».</summary>
    private static readonly Regex TipoEnvio = new(@"Tipo de Env[ií]o:\s*(\p{L}+)", Op);
    /// <summary>Motivo del rechazo (en el acuse deficiente).</summary>
    private static readonly Regex Motivo = new(@"Motivo:\s*(.+?)\s+Estatus:", Op);
    private static readonly Regex Estatus = new(@"Estatus:\s*(\p{L}+)", Op);
    /// <summary>Fecha y hora dentro de la cadena literal «||folio|YYYY-MM-DD HH:MM:SS|…».</summary>
    private static readonly Regex FechaCadena = new(@"\|\|\d{10,30}\|(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\|", Op);
    /// <summary>"Fecha y Hora de Recepción/Aceptación/Rechazo: YYYY-MM-DD HH:MM:SS", respaldo cuando la cadena
    /// literal no trae la fecha.</summary>
    private static readonly Regex FechaEncabezado = new(@"Fecha y Hora de (?:Recepci[oó]n|Aceptaci[oó]n|Rechazo):\s*(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", Op);

    public static DatosDocumento? Leer(string texto)
    {
        var norm = TextoPdf.Plano(texto, quitarAcentos: true);
        // Recognition checks the accent-stripped text, but every field pattern below runs on the
        // original texto, which is why they accept both í and i.
        if (!norm.Contains("contabilidad electronica") || !norm.Contains("acuse de")) return null;

        var datos = new DatosDocumento { Tipo = TipoDocumentoCargado.AcuseContabilidad };
        // Anything without "acuse de recibo" counts as a rejection, including any other "Acuse de"
        // wording.
        datos.TipoAcuse = norm.Contains("acuse de recibo")
            ? Dominio.TipoAcuseContabilidad.Recepcion
            : Dominio.TipoAcuseContabilidad.Procesamiento;

        var f = Folio.Match(texto);
        if (f.Success) datos.Folio = f.Groups[1].Value;

        var rfc = Rfc.Match(texto);
        // With IgnoreCase the class also matches lowercase letters, so the RFC is upper-cased to
        // keep a single form.
        if (rfc.Success) datos.Rfc = rfc.Groups[1].Value.ToUpperInvariant();

        var periodo = Periodo.Match(texto);
        if (periodo.Success)
        {
            // "Periodo: 2024 - 3" gives Ejercicio 2024 and Periodo 3.
            datos.Ejercicio = int.Parse(periodo.Groups[1].Value);
            datos.Periodo = int.Parse(periodo.Groups[2].Value);
        }

        var arch = Archivo.Match(texto);
        if (arch.Success) datos.NombreArchivo = arch.Groups[1].Value;

        var tipoArch = TipoArchivo.Match(texto);
        if (tipoArch.Success) datos.TipoArchivo = EvaluadorContabilidadElectronica.TipoDesdeTexto(tipoArch.Groups[1].Value);

        var tipoEnv = TipoEnvio.Match(texto);
        if (tipoEnv.Success) datos.TipoEnvio = EvaluadorContabilidadElectronica.TipoEnvioDesdeTexto(tipoEnv.Groups[1].Value);

        var motivo = Motivo.Match(texto);
        if (motivo.Success) datos.Motivo = motivo.Groups[1].Value;

        var estatus = Estatus.Match(texto);
        if (estatus.Success) datos.Estatus = EvaluadorContabilidadElectronica.EstatusDesdeTexto(estatus.Groups[1].Value).Estatus;

        // Fecha y hora sin zona: se acepta la de la cadena literal y, en su defecto, la del encabezado
        // «Fecha y Hora de ...».
        var candidatoFecha = FechaCadena.Match(texto);
        // The header date is used only when the literal string has no date at all. A string date
        // that fails TryParseExact does not fall back to the header.
        var fecha = candidatoFecha.Success ? candidatoFecha : FechaEncabezado.Match(texto);
        if (fecha.Success && DateTime.TryParseExact(fecha.Groups[1].Value, "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            datos.Fecha = dt;
        }

        return datos;
    }
}
