/*
 * Builds the printed PDF of a retention CFDI from a RetencionDatos value and returns it as bytes.
 * Generar lays out one section from top to bottom: the title block, a two-column block for the
 * parties and the retention, the totals table, optional tax and complement tables, and the stamp
 * data with both seals. Sello is a helper called twice near the end, and it writes nothing for an
 * empty seal. PdfBase.Renderizar turns the finished document into PDF bytes. All styling comes
 * through EstiloCfdi and BloquesCfdi, so this code only decides the order and the content.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Pdf.Cfdi;
using DescargaXML.Core.Retenciones;
using MigraDocCore.DocumentObjectModel;

namespace DescargaXML.Core.Pdf;

/// <summary>
/// Representación impresa de un CFDI de Retenciones e información de pagos: los datos, el periodo,
/// los totales, los impuestos retenidos, los complementos y el timbre.
/// </summary>
public static class GeneradorPdfRetencion
{
    public static byte[] Generar(RetencionDatos r)
    {
        var doc = EstiloCfdi.NuevoDocumento("Retención " + r.Uuid);
        var s = EstiloCfdi.NuevaSeccion(doc);

        var titulo = s.AddParagraph();
        titulo.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        titulo.Format.Font.Size = 15;
        // The heading falls back to the issuer RFC when NombreEmisor is null.
        EstiloCfdi.Texto(titulo, r.NombreEmisor ?? r.RfcEmisor, 40);
        var sub = s.AddParagraph();
        sub.Format.Font.Color = EstiloCfdi.Acento;
        sub.AddText("Retenciones e información de pagos · versión " + r.Version);
        var uuid = s.AddParagraph();
        uuid.Format.Font.Color = EstiloCfdi.Gris;
        uuid.Format.SpaceAfter = Unit.FromPoint(8);
        EstiloCfdi.Texto(uuid, r.Uuid.ToUpperInvariant(), 40, mono: true);

        // The left column gets the issuer and receiver data and the right column gets the
        // retention data. Both are filled before the full-width tables below.
        var (izq, der) = BloquesCfdi.ColumnasPartes(s);
        EstiloCfdi.TituloSeccion(izq, "Emisor");
        EstiloCfdi.Dato(izq, "Nombre", r.NombreEmisor);
        EstiloCfdi.Dato(izq, "RFC", r.RfcEmisor, mono: true);
        EstiloCfdi.TituloSeccion(izq, "Receptor");
        EstiloCfdi.Dato(izq, "Nombre", r.NombreReceptor);
        EstiloCfdi.Dato(izq, "RFC", r.RfcReceptor, mono: true);
        EstiloCfdi.Dato(izq, "Núm. reg. id. trib.", r.NumRegIdTribReceptor, mono: true);

        EstiloCfdi.TituloSeccion(der, "Retención");
        EstiloCfdi.Dato(der, "Expedición", EstiloCfdi.FechaHora(r.FechaExpedicion));
        // With no description the key shows alone; otherwise a middle dot joins the key and the
        // description.
        EstiloCfdi.Dato(der, "Clave", string.IsNullOrWhiteSpace(r.DescRetenc) ? r.CveRetenc : $"{r.CveRetenc} · {r.DescRetenc}");
        // The 00 format pads months to two digits, so MesInicial 1 and MesFinal 3 print as "01 a
        // 03 de" followed by Ejercicio.
        EstiloCfdi.Dato(der, "Periodo", $"{r.MesInicial:00} a {r.MesFinal:00} de {r.Ejercicio}");
        EstiloCfdi.Dato(der, "Complementos", r.ComplementosTexto);

        EstiloCfdi.Espacio(s, 8);
        EstiloCfdi.TituloSeccion(s, "Totales");
        // Each flag marks a column as right-aligned. The same array goes to the header and to
        // every data row so that they line up.
        var derechaTotales = new[] { true, true, true, true };
        var totales = EstiloCfdi.NuevaTabla(s, [4.5, 4.5, 4.5, 4.5],
            ["Monto de la operación", "Gravado", "Exento", "Retenido"], derechaTotales);
        var fila = EstiloCfdi.FilaDatos(totales, derechaTotales);
        fila.Cells[0].AddParagraph(EstiloCfdi.Dinero(r.MontoTotalOperacion));
        fila.Cells[1].AddParagraph(EstiloCfdi.Dinero(r.MontoTotalGravado));
        fila.Cells[2].AddParagraph(EstiloCfdi.Dinero(r.MontoTotalExento));
        fila.Cells[3].AddParagraph(EstiloCfdi.Dinero(r.MontoTotalRetenido));

        // The whole taxes section, title included, is left out when there are no retained taxes;
        // the complements section below follows the same rule.
        if (r.Impuestos.Count > 0)
        {
            EstiloCfdi.Espacio(s, 8);
            EstiloCfdi.TituloSeccion(s, "Impuestos retenidos");
            var derecha = new[] { false, true, true, false };
            var t = EstiloCfdi.NuevaTabla(s, [4.5, 4.5, 4.5, 4.5], ["Impuesto", "Base", "Retenido", "Tipo de pago"], derecha);
            foreach (var i in r.Impuestos)
            {
                var f = EstiloCfdi.FilaDatos(t, derecha);
                // A null tax code gives an empty cell. A code found in CatalogoCfdi.Impuesto
                // prints as the code plus its name, and an unknown code prints alone.
                f.Cells[0].AddParagraph(i.Impuesto is null ? ""
                    : CatalogoCfdi.Impuesto.TryGetValue(i.Impuesto, out var nombre) ? $"{i.Impuesto} {nombre}" : i.Impuesto);
                // Base is optional and leaves the cell blank when it is missing, while Monto is
                // always printed.
                f.Cells[1].AddParagraph(i.Base is { } b ? EstiloCfdi.Dinero(b) : "");
                f.Cells[2].AddParagraph(EstiloCfdi.Dinero(i.Monto));
                f.Cells[3].AddParagraph(i.TipoPago ?? "");
            }
        }

        if (r.AtributosComplementos.Count > 0)
        {
            EstiloCfdi.Espacio(s, 8);
            EstiloCfdi.TituloSeccion(s, "Complementos");
            var derecha = new[] { false, false, false };
            var t = EstiloCfdi.NuevaTabla(s, [5, 5, 8], ["Complemento", "Dato", "Valor"], derecha);
            foreach (var a in r.AtributosComplementos)
            {
                var f = EstiloCfdi.FilaDatos(t, derecha);
                EstiloCfdi.Linea_(f.Cells[0], a.Complemento, 8, maxPalabra: 30);
                EstiloCfdi.Linea_(f.Cells[1], a.Nombre, 8, maxPalabra: 30);
                EstiloCfdi.Linea_(f.Cells[2], a.Valor, 8, maxPalabra: 48);
            }
        }

        EstiloCfdi.Espacio(s, 10);
        EstiloCfdi.TituloSeccion(s, "Timbre fiscal digital");
        var timbre = s.AddParagraph();
        timbre.Format.Font.Size = 7;
        // The certification date is added only when FechaTimbrado has a value. A null certificate
        // or provider field is concatenated as empty, so its label prints with nothing after it.
        EstiloCfdi.Texto(timbre, "Certificado del emisor: " + r.NoCertificado + " · Certificado del SAT: " + r.NoCertificadoSat
            + " · Proveedor de certificación: " + r.RfcProvCertif
            + (r.FechaTimbrado is { } ft ? " · Fecha de certificación: " + EstiloCfdi.FechaHora(ft) : ""));
        Sello(s, "Sello digital", r.Sello);
        Sello(s, "Sello del SAT", r.SelloSat);
        BloquesCfdi.Pie(s);

        return PdfBase.Renderizar(doc);
    }

    /// <summary>
    /// Writes a small semibold label, then the seal in monospace, cut into fixed-width pieces with
    /// a line break between each.
    /// </summary>
    private static void Sello(Section s, string etiqueta, string? valor)
    {
        // A null or empty seal writes neither the label nor the paragraph.
        if (string.IsNullOrEmpty(valor)) return;
        var e = s.AddParagraph(etiqueta);
        e.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        e.Format.Font.Size = 7;
        e.Format.SpaceBefore = Unit.FromPoint(3);
        var p = s.AddParagraph();
        p.Format.Font.Name = EstiloCfdi.FuenteMono;
        p.Format.Font.Size = 6;
        // Cuts the seal into 112-character pieces; a 300-character seal gives pieces of 112, 112
        // and 76.
        var partes = PdfBase.Trocear(valor, 112).ToList();
        for (var i = 0; i < partes.Count; i++)
        {
            // The break goes before every piece except the first, so there is no leading empty
            // line.
            if (i > 0) p.AddLineBreak();
            p.AddText(partes[i]);
        }
    }
}
