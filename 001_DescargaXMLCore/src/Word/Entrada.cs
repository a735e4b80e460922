using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Word;

/// <summary>Lo que se pide para preparar el reporte Word de un análisis ya emitido.</summary>
public sealed record ParametrosWordAnalisis(
    RangoMeses Rango, ModoComparativo Comparativo, RangoMeses? RangoComparativo, string Base);

/// <summary>
/// Todo lo que el endpoint pasa a la orquestación del Word.
/// </summary>
public sealed record EntradaWordAnalisis(
    int                          UsuarioId,
    int                          EmpresaId,
    ParametrosWordAnalisis       Parametros,
    NarrativaAnalisis            Narrativa,
    IReadOnlyList<NotaContador>  Notas,
    IReadOnlyList<AjustePropuesto> Ajustes,
    string                       Huella,
    DateTime                     VenceUtc);

/// <summary>
/// Resultado de <c>ProcesadorReporteWordAnalisis.PrepararAsync</c>: el token que firma la descarga, la
/// fecha de caducidad, los errores y los ajustes propuestos.
/// </summary>
public sealed record ResultadoPreparacionWord(
    string?                        Token,
    DateTime?                      VenceUtc,
    IReadOnlyList<string>          Errores,
    IReadOnlyList<AjustePropuesto> Ajustes)
{
    /// <summary>
    /// Success depends only on the token being present. Errores and VenceUtc are not checked, so a
    /// result that carries a token counts as Ok even when Errores has entries. A null token means
    /// failure even when the error list is empty, and Ajustes come back either way.
    /// </summary>
    public bool Ok => Token is not null;
}

/// <summary>
/// Lo que regresa <c>ProcesadorReporteWordAnalisis.ObtenerDocumentoAsync</c>: los bytes del Word y, cuando
/// la reconciliación refrescó el resumen, una marca para avisar al usuario.
/// </summary>
public sealed record DocumentoWordAnalisis(byte[] Contenido, string NombreArchivo, bool CifrasCambiaron, string? Error);
