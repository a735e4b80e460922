namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Datos extraídos de un CFDI de Retenciones e Información de Pagos (versión 2.0).
/// </summary>
public sealed record RetencionDatos(
    string Uuid,
    string Version,
    DateTime FechaExpedicion,
    string CveRetenc,
    string DescRetenc,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NumRegIdTribReceptor,
    string NombreReceptor,
    int MesInicial,
    int MesFinal,
    int Ejercicio,
    decimal MontoTotalOperacion,
    decimal MontoTotalGravado,
    decimal MontoTotalExento,
    decimal MontoTotalRetenido,
    IReadOnlyList<ImpuestoRetenido> Impuestos,
    IReadOnlyList<string> Complementos,
    IReadOnlyList<AtributoComplemento> AtributosComplementos,
    string Sello,
    string NoCertificado,
    DateTime? FechaTimbrado,
    string NoCertificadoSat,
    string SelloSat,
    string RfcProvCertif)
{
    /// <summary>
    /// Nombres locales (sin prefijo) de los hijos de Complemento, separados por coma.
    /// </summary>
    public string ComplementosTexto =>
        string.Join(", ", Complementos);
}

/// <summary>
/// Registro plano de un complemento del CFDI Retenciones: nombre del hijo de
/// Complemento, atributo interno y valor.
/// </summary>
public sealed record AtributoComplemento(
    string Complemento,
    string Nombre,
    string Valor);
