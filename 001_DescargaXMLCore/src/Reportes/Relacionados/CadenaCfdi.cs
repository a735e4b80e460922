using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Liga de la cadena a sus documentos visibles. En la raíz las ligas son las
/// del propio CFDI (n:N, sin marca de B); para un relacionado implícito se
/// arman del otro lado con la dirección invertida.
/// Origen tiene su valor por defecto para que las referencias que no exponen
/// el origen sigan compilando sin cambio.
/// </summary>
public sealed record LigaCadena(
    string UuidOtro,
    string? EtiquetaOtro,
    DireccionLiga Direccion,
    OrigenRelacion Origen = OrigenRelacion.Implicita,
    string? TipoRelacion = null,
    int? NumParcialidad = null,
    decimal? ImportePagado = null,
    string? MonedaDocumento = null,
    decimal? SaldoAnterior = null,
    decimal? SaldoInsoluto = null,
    DateTime? FechaPago = null);

/// <summary>
/// Documento de la cadena. Uuid es la llave estable; Cfdi queda en null cuando
/// el CFDI no está descargado (referencia externa o relacionado implícito que
/// la consulta por lotes sigue sin encontrar entre los descargados).
/// </summary>
public sealed record DocumentoCadena(
    int Nivel,
    string Uuid,
    DatosCfdiCadena? Cfdi,
    IReadOnlyList<LigaCadena> Ligas)
{
    /// <summary>
    /// Derived from Cfdi rather than stored, so it can never disagree with it. External references
    /// and implicit relations not yet found among downloads report false but still keep their Uuid,
    /// level and links.
    /// </summary>
    public bool Descargado => Cfdi is not null;
}
