using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Efos;

/// <summary>Resultado de leer el CSV de la lista 69-B del SAT.</summary>
public sealed record ListaEfosLeida(
    DateOnly? InformacionAl,
    IReadOnlyList<RegistroEfos> Registros,
    int RenglonesOmitidos);

/// <summary>
/// Interpreta el CSV oficial de la lista 69-B del SAT. Sabe detectar la linea de
/// columnas —hay renglones de titulo arriba con el resumen de contadores—, normalizar RFC y
/// parsear fechas en los formatos dd/mm/aaaa y d/m/aaaa que trae el SAT.
/// </summary>
public static class LectorListaEfos
{
    /// <summary>Si el SAT nos manda menos que esto, algo fallo al descargar: no reemplazar la lista vigente.</summary>
    public const int MinimoRegistros = 1_000;

    /// <summary>Largo maximo que aceptamos para un nombre de contribuyente.</summary>
    public const int LargoMaximoNombre = 1_000;

    /// <summary>Largo maximo que aceptamos para un numero de oficio.</summary>
    public const int LargoMaximoOficio = 300;

    private static readonly Regex FechaEnCelda = new(
        @"(?<![\d])(\d{1,2})[/-](\d{1,2})[/-](\d{4})(?!\d)", RegexOptions.Compiled);

    private static readonly Regex Actualizada = new(
        @"actualizada al (\d{1,2}) de ([a-z]+) de (\d{4})", RegexOptions.Compiled);

    private static readonly string[] Meses =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre",
    ];

    /// <summary>
    /// Runs before any member is used, so Decodificar can always obtain code page 1252.
    /// </summary>
    static LectorListaEfos()
    {
        // .NET solo conoce utf-8, utf-16 y us-ascii; el SAT manda el archivo en Windows-1252.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Lee el contenido del CSV. Si trae BOM de UTF-8 lo lee como UTF-8; si no, como Windows-1252.
    /// </summary>
    public static ListaEfosLeida Leer(byte[] contenido, int minimo = MinimoRegistros)
    {
        var renglones = LeerCsv(Decodificar(contenido));

        // Hay renglones de titulo o de resumen arriba de las columnas: buscamos la
        // fila que declara RFC y Situacion, en vez de confiar en un indice fijo.
        var indiceEncabezado = -1;
        // Only the first ten parsed rows are searched. LeerCsv already removed blank lines, so
        // they do not use up this window.
        for (var i = 0; i < Math.Min(10, renglones.Count); i++)
        {
            var celdas = renglones[i].Select(Normalizar).ToList();
            // The RFC cell must normalize exactly to "rfc", while any cell containing "situacion"
            // qualifies.
            if (celdas.Contains("rfc") && celdas.Any(c => c.Contains("situacion")))
            {
                indiceEncabezado = i;
                break;
            }
        }

        if (indiceEncabezado < 0)
        {
            throw new FormatException(
                "El archivo no es la lista 69-B: faltan las columnas RFC o Situación.");
        }

        var encabezado = renglones[indiceEncabezado].Select(Normalizar).ToList();
        var iRfc = encabezado.IndexOf("rfc");
        var iSituacion = encabezado.FindIndex(c => c.Contains("situacion"));
        // May be -1 when there is no name column. Every record then gets an empty Nombre.
        var iNombre = encabezado.FindIndex(c => c.Contains("nombre"));

        // Las columnas de etapa las dejamos indexadas para no atarnos al orden en el que el SAT
        // las trae hoy: nombre acortado del documento + (si es fecha o numero de oficio).
        var etapas = new List<(string Etapa, bool EsFecha, bool EsDof, int Indice)>();
        for (var i = 0; i < encabezado.Count; i++)
        {
            if (i == iRfc || i == iSituacion || i == iNombre)
            {
                continue;
            }

            var col = encabezado[i];
            // The order of these checks decides ties: a header mentioning both presun and desvirtu
            // is classified as presunto.
            var etapa = col.Contains("presun") ? "presunto"
                : col.Contains("desvirtu") ? "desvirtuado"
                : col.Contains("definitiv") ? "definitivo"
                : col.Contains("sentencia") ? "sentencia"
                : null;

            if (etapa is null)
            {
                continue;
            }

            bool esFecha;
            // Publicacion is tested before oficio, so a header with both words is read as a date
            // column. Headers with neither word are ignored.
            if (col.Contains("publicacion"))
            {
                esFecha = true;
            }
            else if (col.Contains("oficio"))
            {
                esFecha = false;
            }
            else
            {
                continue;
            }

            // If two headers map to the same etapa, dof flag and kind, both write the same
            // property and the later column wins, even when its cell is empty.
            etapas.Add((etapa, esFecha, col.Contains("dof"), i));
        }

        // The update date is looked for only in rows above the header.
        var infoAl = BuscarInformacionAl(renglones.Take(indiceEncabezado));

        var registros = new List<RegistroEfos>();
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var omitidos = 0;

        foreach (var fila in renglones.Skip(indiceEncabezado + 1))
        {
            // Rows of only empty cells, such as a line of commas, are skipped without counting as
            // omitted.
            if (fila.All(string.IsNullOrWhiteSpace))
            {
                continue; // la lista trae renglones en blanco intercalados
            }

            var rfc = NormalizarRfc(Celda(fila, iRfc));
            var situacion = SituacionDe(Celda(fila, iSituacion));

            // Sin RFC valido o sin situacion reconocida no hay a quien marcar: lo contamos y seguimos.
            if (rfc is null || situacion is null)
            {
                omitidos++;
                continue;
            }

            // Duplicates are dropped without increasing omitidos, so only the first occurrence's
            // data survives.
            if (!vistos.Add(rfc))
            {
                continue; // la lista vigente trae el RFC una sola vez; si no, tomamos el primero
            }

            var reg = new RegistroEfos
            {
                Rfc = rfc,
                Nombre = iNombre >= 0 ? Cortar(Celda(fila, iNombre)?.Trim() ?? "", LargoMaximoNombre) : "",
                Situacion = situacion.Value,
            };

            foreach (var (etapa, esFecha, esDof, indice) in etapas)
            {
                var v = Celda(fila, indice);
                if (esFecha)
                {
                    Asignar(reg, etapa, esDof, ParsearFecha(v), null, true);
                }
                else
                {
                    Asignar(reg, etapa, esDof, null, LimpiarOficio(v), false);
                }
            }

            registros.Add(reg);
        }

        // The minimum counts only unique, valid records; skipped and duplicate rows do not help
        // reach it. Throwing leaves the caller with no partial list.
        if (registros.Count < minimo)
        {
            // Si el SAT nos mandara un archivo recortado, no lo guardamos: podria dejar por fuera RFCs reales.
            throw new FormatException(
                $"La lista trae solo {registros.Count} registros; se esperaban al menos {minimo}.");
        }

        return new ListaEfosLeida(infoAl, registros, omitidos);
    }

    /// <summary>
    /// Normaliza un RFC para cruzarlo contra la lista: mayusculas y sin espacios. Solo acepta
    /// 12 o 13 caracteres (morales y fisicas).
    /// </summary>
    public static string? NormalizarRfc(string? rfc)
    {
        if (string.IsNullOrWhiteSpace(rfc))
        {
            return null;
        }

        // Removes every whitespace character, including inner ones, and checks nothing beyond
        // length: "aaa 010101 aa1" becomes "AAA010101AA1", which is 12 characters.
        var limpio = new string(rfc.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return limpio.Length is 12 or 13 ? limpio : null;
    }

    private static string Decodificar(byte[] b)
    {
        // Con BOM lo respetamos; sin BOM asumimos Windows-1252.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
        {
            // The three BOM bytes are skipped so the first header cell does not start with U+FEFF,
            // which Normalizar would keep and which would then break the exact "rfc" match.
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        }

        return Encoding.GetEncoding(1252).GetString(b);
    }

    /// <summary>Minusculas, sin acentos y con espacios colapsados; sirve para comparar encabezados.</summary>
    private static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        // FormD splits an accented letter into a base letter plus a combining mark, which the loop
        // drops: "Situación" becomes "situacion".
        var sinAcentos = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(sinAcentos.Length);
        foreach (var c in sinAcentos)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        // Collapsing whitespace lets headers with line breaks or double spaces still match.
        return Regex.Replace(sb.ToString().ToLowerInvariant(), @"\s+", " ").Trim();
    }

    private static DateOnly? BuscarInformacionAl(IEnumerable<List<string>> previos)
    {
        foreach (var fila in previos)
        {
            foreach (var celda in fila)
            {
                var m = Actualizada.Match(Normalizar(celda));
                if (!m.Success)
                {
                    continue;
                }

                // Meses is zero-based, so IndexOf plus one gives the month number, and an unknown
                // name gives 0. Month names must be unaccented lowercase Spanish because the cell
                // was normalized first.
                var mes = Array.IndexOf(Meses, m.Groups[2].Value) + 1;
                if (mes == 0 || !int.TryParse(m.Groups[1].Value, out var dia) || !int.TryParse(m.Groups[3].Value, out var anio))
                {
                    continue;
                }

                // Checked before building the DateOnly so an impossible day, such as 31 in a
                // 30-day month, is skipped instead of throwing. The year bounds also keep
                // DaysInMonth from throwing.
                if (anio >= 1 && anio <= 9999 && dia >= 1 && dia <= DateTime.DaysInMonth(anio, mes))
                {
                    return new DateOnly(anio, mes, dia);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Matched whole against the normalized cell, so case, accents and extra spaces do not matter,
    /// but extra words do.
    /// </summary>
    private static SituacionEfos? SituacionDe(string? valor) => Normalizar(valor) switch
    {
        "presunto" => SituacionEfos.Presunto,
        "definitivo" => SituacionEfos.Definitivo,
        "desvirtuado" => SituacionEfos.Desvirtuado,
        "sentencia favorable" => SituacionEfos.SentenciaFavorable,
        _ => null,
    };

    /// <summary>
    /// Returns null for short rows and for a -1 index, so a missing column never throws.
    /// </summary>
    private static string? Celda(List<string> fila, int i) => i >= 0 && i < fila.Count ? fila[i] : null;

    /// <summary>Recorta la celda al largo maximo. Es defensivo: el SAT no garantiza un largo fijo.</summary>
    private static string Cortar(string s, int max) => s.Length <= max ? s : s[..max];

    private static DateOnly? ParsearFecha(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Takes the first match that forms a real date, read day first. The digit lookarounds stop
        // a match inside a longer number, and "/" and "-" may be mixed.
        foreach (Match m in FechaEnCelda.Matches(v))
        {
            var dia = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var mes = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            var anio = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // The year cannot exceed 9999 since the pattern takes exactly four digits. This check
            // only excludes 0000.
            if (anio >= 1
                && mes is >= 1 and <= 12
                && dia >= 1
                && dia <= DateTime.DaysInMonth(anio, mes))
            {
                return new DateOnly(anio, mes, dia);
            }
        }

        return null;
    }

    private static string? LimpiarOficio(string? v)
    {
        var t = v?.Trim();
        // The value is trimmed, empty becomes null, and anything longer than LargoMaximoOficio is
        // cut to that length.
        return string.IsNullOrEmpty(t) ? null : t.Length <= LargoMaximoOficio ? t : t[..LargoMaximoOficio];
    }

    private static void Asignar(RegistroEfos r, string etapa, bool dof, DateOnly? fecha, string? oficio, bool esFecha)
    {
        switch (etapa, dof, esFecha)
        {
            case ("presunto", false, true): r.PresuntoPublicacionSat = fecha; break;
            case ("presunto", true, true): r.PresuntoPublicacionDof = fecha; break;
            case ("presunto", false, false): r.PresuntoOficioSat = oficio; break;
            case ("presunto", true, false): r.PresuntoOficioDof = oficio; break;
            case ("desvirtuado", false, true): r.DesvirtuadoPublicacionSat = fecha; break;
            case ("desvirtuado", true, true): r.DesvirtuadoPublicacionDof = fecha; break;
            case ("desvirtuado", false, false): r.DesvirtuadoOficioSat = oficio; break;
            case ("desvirtuado", true, false): r.DesvirtuadoOficioDof = oficio; break;
            case ("definitivo", false, true): r.DefinitivoPublicacionSat = fecha; break;
            case ("definitivo", true, true): r.DefinitivoPublicacionDof = fecha; break;
            case ("definitivo", false, false): r.DefinitivoOficioSat = oficio; break;
            case ("definitivo", true, false): r.DefinitivoOficioDof = oficio; break;
            case ("sentencia", false, true): r.SentenciaPublicacionSat = fecha; break;
            case ("sentencia", true, true): r.SentenciaPublicacionDof = fecha; break;
            case ("sentencia", false, false): r.SentenciaOficioSat = oficio; break;
            case ("sentencia", true, false): r.SentenciaOficioDof = oficio; break;
        }
    }

    /// <summary>Parser de CSV minimo (campos entre comillas, comillas escapadas, saltos CRLF).</summary>
    private static List<List<string>> LeerCsv(string texto)
    {
        var renglones = new List<List<string>>();
        var fila = new List<string>();
        var celda = new StringBuilder();
        var entrecomillado = false;
        var hayContenido = false;

        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];

            if (entrecomillado)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is an escaped literal quote. The index skips
                    // the second one so it does not close the field.
                    if (i + 1 < texto.Length && texto[i + 1] == '"')
                    {
                        celda.Append('"');
                        i++;
                    }
                    else
                    {
                        entrecomillado = false;
                    }
                }
                else
                {
                    celda.Append(c);
                }

                continue;
            }

            switch (c)
            {
                // Carriage returns are dropped only outside quotes. Inside a quoted field they
                // stay in the cell text.
                case '\r':
                    continue;
                case '"':
                    // Un campo "" vacio cuenta como columna: saltarselo desplaza la fila.
                    entrecomillado = true;
                    hayContenido = true;
                    break;
                case ',':
                    fila.Add(celda.ToString());
                    celda.Clear();
                    hayContenido = true;
                    break;
                case '\n':
                    // A line with no characters and no separators yields no row, so blank lines
                    // never reach the header search or the record loop. A line holding only ""
                    // still counts because the opening quote set hayContenido.
                    if (hayContenido || celda.Length > 0)
                    {
                        fila.Add(celda.ToString());
                        renglones.Add(fila);
                    }

                    fila = [];
                    celda.Clear();
                    hayContenido = false;
                    break;
                default:
                    celda.Append(c);
                    hayContenido = true;
                    break;
            }
        }

        // Emits the last row when the text does not end in a newline.
        if (hayContenido || celda.Length > 0)
        {
            fila.Add(celda.ToString());
            renglones.Add(fila);
        }

        return renglones;
    }
}
