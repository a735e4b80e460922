using System.Text;

namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Arma el nombre de un archivo XML a partir de la estructura que el usuario
/// eligió. Es la única pieza que concatena partes de un comprobante en un
/// nombre: tanto la descarga como la exportación masiva pasan por aquí.
/// </summary>
public static class FormadorNombreArchivo
{
    /// <summary>
    /// Separador entre las partes del nombre.
    /// </summary>
    private const char Separador = '_';

    /// <summary>
    /// El UUID va siempre en el nombre aunque no se haya elegido.
    /// </summary>
    private const CampoNombreArchivo CampoObligatorio = CampoNombreArchivo.Uuid;

    /// <summary>
    /// Forma el nombre de un archivo. Un campo de la estructura que no tenga
    /// valor para este comprobante se omite, y sus separadores no quedan
    /// dobles ni huecos.
    /// </summary>
    public static string Formar(DatosNombreArchivo datos, IReadOnlyList<CampoNombreArchivo> estructura)
    {
        // Normalizing here lets a caller pass a raw or repeated list and still get the UUID in the
        // name exactly once.
        var campos = Normalizar(estructura);
        // Empty values are dropped before the join, so a missing field leaves no double or
        // trailing separator. For example, [RfcEmisor, Serie, Uuid] with no Serie gives
        // "RFC_UUID".
        var valores = campos
            .Select(campo => Valor(datos, campo))
            .Where(valor => !string.IsNullOrEmpty(valor));
        return string.Join(Separador, valores);
    }

    /// <summary>
    /// Deja la lista sin repetidos ni el campo obligatorio ausente, conservando
    /// el orden en que el usuario los eligió. Normalizar una lista ya
    /// normalizada no cambia nada.
    /// </summary>
    public static IReadOnlyList<CampoNombreArchivo> Normalizar(IReadOnlyList<CampoNombreArchivo> estructura)
    {
        // Add returns false on a repeat, so only the first occurrence keeps its place: [Folio,
        // Serie, Folio] becomes [Folio, Serie].
        var vistos = new HashSet<CampoNombreArchivo>();
        var resultado = new List<CampoNombreArchivo>();
        foreach (var campo in estructura)
        {
            if (vistos.Add(campo))
            {
                resultado.Add(campo);
            }
        }

        // A missing UUID is appended at the end, so an empty list becomes [Uuid] and every name
        // carries the UUID.
        if (!vistos.Contains(CampoObligatorio))
        {
            resultado.Add(CampoObligatorio);
        }
        return resultado;
    }

    /// <summary>
    /// Toma la estructura guardada en el perfil (la cadena de la BD separada por
    /// comas). Los tokens que no reconoce se descartan, y una cadena sin nada
    /// válido da la estructura por omisión: un usuario sin perfil de descarga
    /// debe poder descargar igual.
    /// </summary>
    public static IReadOnlyList<CampoNombreArchivo> ParsearEstructura(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            // Blank text gives the default structure, which is the UUID alone.
            return Normalizar(Array.Empty<CampoNombreArchivo>());
        }

        // This Enum.TryParse overload is case-sensitive and also accepts numeric strings. A number
        // outside the enum parses but adds nothing to the name, through Valor's default arm. If no
        // token survives, Normalizar still returns [Uuid].
        var campos = texto
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => Enum.TryParse<CampoNombreArchivo>(token, out var campo)
                ? campo
                : (CampoNombreArchivo?)null)
            .Where(campo => campo.HasValue)
            .Select(campo => campo!.Value)
            .ToList();
        return Normalizar(campos);
    }

    /// <summary>
    /// Convierte la estructura a la cadena de la BD: los nombres de campo
    /// unidos por comas. Es el formato inverso a <see cref="ParsearEstructura"/>.
    /// </summary>
    public static string SerializarEstructura(IReadOnlyList<CampoNombreArchivo> estructura)
        => string.Join(",", Normalizar(estructura));

    /// <summary>
    /// Valor saneado de un campo, o <c>null</c> si este comprobante no lo tiene.
    /// Los valores nulos o vacíos se omiten en el nombre.
    /// </summary>
    private static string? Valor(DatosNombreArchivo datos, CampoNombreArchivo campo)
        => campo switch
        {
            CampoNombreArchivo.RfcEmisor => Sanear(datos.RfcEmisor),
            CampoNombreArchivo.RfcReceptor => Sanear(datos.RfcReceptor),
            CampoNombreArchivo.Serie => string.IsNullOrEmpty(datos.Serie) ? null : Sanear(datos.Serie),
            CampoNombreArchivo.Folio => string.IsNullOrEmpty(datos.Folio) ? null : Sanear(datos.Folio),
            CampoNombreArchivo.Uuid => NombreUuid(datos.Uuid),
            CampoNombreArchivo.TipoComprobante => Sanear(datos.TipoComprobante),
            CampoNombreArchivo.Estatus => datos.EsCancelado ? "Cancelado" : "Vigente",
            _ => null,
        };

    /// <summary>
    /// Deja el valor solo con letras, dígitos, guion y punto; cualquier otro
    /// carácter se cambia por guion. Así un dato del comprobante no arrastra un
    /// <c>/</c> ni un <c>\</c> a la ruta de salida.
    /// </summary>
    private static string Sanear(string valor)
    {
        // An empty RFC or type becomes empty text, so Formar leaves that field out instead of
        // writing an empty slot.
        if (string.IsNullOrEmpty(valor))
        {
            return string.Empty;
        }

        var resultado = new StringBuilder(valor.Length);
        foreach (var caracter in valor)
        {
            // Each disallowed character becomes one '-', so the length is kept: "A/B C" becomes
            // "A-B-C". '_' is also replaced here, so a field value never contains the separator.
            resultado.Append(CaracterPermitido(caracter) ? caracter : '-');
        }
        return resultado.ToString();
    }

    /// <summary>
    /// El UUID del comprobante casi siempre es un GUID y se normaliza a su forma
    /// canónica en mayúsculas. Lo que no se puede leer como GUID se conserva
    /// como texto, saneado.
    /// </summary>
    private static string NombreUuid(string uuid)
        => Guid.TryParse(uuid, out var guid)
            ? guid.ToString().ToUpperInvariant()
            : SaneadoUuid(uuid);

    /// <summary>
    /// Letras, dígitos, guion, punto y guion bajo; cualquier otro carácter se
    /// cambia por guion bajo. Un UUID vacío queda como un solo guion bajo.
    /// </summary>
    private static string SaneadoUuid(string uuid)
    {
        var resultado = new StringBuilder(uuid.Length);
        foreach (var caracter in uuid)
        {
            // Unlike Sanear, this keeps '_' and uses it as the replacement, so a non-GUID UUID may
            // contain the separator.
            resultado.Append(CaracterPermitido(caracter) || caracter == '_' ? caracter : '_');
        }
        // The fallback keeps the mandatory field non-empty, so Formar never drops the UUID.
        return resultado.Length == 0 ? "_" : resultado.ToString();
    }

    /// <summary>
    /// Only ASCII counts here, so accented letters such as "Ñ" are treated as disallowed.
    /// </summary>
    private static bool CaracterPermitido(char caracter)
        => char.IsAsciiLetterOrDigit(caracter) || caracter is '-' or '.';
}
