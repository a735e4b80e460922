using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DescargaXML.Web.Pages.BuzonTributario;

// Estrictamente https y dominio sat.gob.mx: el contrato no se convierte en un conductor de
// sitios externos.
public static class FormatoComunicado
{
    private static readonly Regex UrlRegex = new(@"\((https://[^\s()]+)\)", RegexOptions.IgnoreCase);

    public static IReadOnlyList<BloqueComunicado> Bloques(string? cuerpo)
    {
        var bloques = new List<BloqueComunicado>();
        if (string.IsNullOrWhiteSpace(cuerpo))
        {
            return bloques;
        }

        var actual = new List<string>();
        void Cerrar()
        {
            if (actual.Count == 0)
            {
                return;
            }
            // El modo sale de TODAS las líneas que trae el bloque, no de la que abrió.
            var lista = actual.All(l => l.StartsWith(Vineta, StringComparison.Ordinal));
            bloques.Add(new BloqueComunicado(lista,
                lista ? actual.Select(l => l[Vineta.Length..].Trim()).ToList() : actual.ToList()));
            actual.Clear();
        }

        bool? esLista = null;
        // CRs are dropped so CRLF and LF bodies split the same way.
        foreach (var cruda in cuerpo.Replace("\r", "").Split('\n'))
        {
            var linea = cruda.Trim();
            if (linea.Length == 0)
            {
                Cerrar();
                // A blank line ends the block and resets the mode, so the next line starts a fresh
                // block.
                esLista = null;
                continue;
            }
            // Una línea de prosa después de un bloque de viñetas no se cuela como un punto suelto.
            if (esLista is { } antes && antes != linea.StartsWith(Vineta, StringComparison.Ordinal))
            {
                // A switch between bullet and prose lines closes the block, so each block holds
                // one kind of line.
                Cerrar();
            }
            esLista = linea.StartsWith(Vineta, StringComparison.Ordinal);
            actual.Add(linea);
        }
        Cerrar();
        return bloques;
    }

    private const string Vineta = "• ";

    /// <summary>Parte una línea del comunicado en APTO y LIGA.</summary>
    /// <remarks>
    /// Solo es LIGA lo que viene entre paréntesis como https al dominio del SAT; todo lo demás queda como texto,
    /// así que ni `javascript:` ni `data:` llegan a un `href`.
    /// </remarks>
    public static IReadOnlyList<SegmentoComunicado> Segmentos(string linea)
    {
        var segmentos = new List<SegmentoComunicado>();
        if (string.IsNullOrEmpty(linea))
        {
            return segmentos;
        }
        var inicio = 0;
        foreach (Match m in UrlRegex.Matches(linea))
        {
            // A rejected URL is not split out. inicio stays put, so the URL ends up inside the
            // next text segment.
            if (!EsEnlacePermitido(m.Groups[1].Value))
            {
                continue;
            }
            segmentos.Add(new SegmentoComunicado(linea[inicio..m.Groups[1].Index], null));
            // The shown text and the href are both the URL.
            segmentos.Add(new SegmentoComunicado(m.Groups[1].Value, m.Groups[1].Value));
            inicio = m.Groups[1].Index + m.Groups[1].Length;
        }
        // Trailing text is kept, and a line with no allowed link still yields one plain segment.
        if (inicio < linea.Length || segmentos.Count == 0)
        {
            segmentos.Add(new SegmentoComunicado(linea[inicio..], null));
        }
        return segmentos;
    }

    /// <summary>Absoluta, https y sin datos de usuario, en el dominio del SAT y sus subdominios (no `sat.gob.mx.atacante`).</summary>
    private static bool EsEnlacePermitido(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        // IdnHost gives the ASCII form, so Unicode hosts are compared by their punycode. The
        // leading dot in the suffix rejects hosts such as notsat.gob.mx.
        var host = uri.IdnHost.ToLowerInvariant();
        return host == "sat.gob.mx" || host.EndsWith(".sat.gob.mx", StringComparison.Ordinal);
    }
}
