/*
 * Checks, without a browser, the plain rules the portal flows lean on. These cover which texts,
 * links and dialog controls are off limits and which option or button to pick. They also cover how
 * dates, pages, tables, receipts and JSON replies are read, what diagnostics hide or delete, and
 * when an executable lies under a folder. Each test calls static helpers with literal inputs and
 * asserts exact outputs, so the expected values work as traced examples of each rule. Only one
 * test touches shared state, DiagnosticoIntento.Actual, and it restores that state in a finally
 * block.
 */
using System.Text;
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.PortalSat;
using Respuesta = DescargaXML.PortalSat.LectorRespuestaOpinionImss.Respuesta;

namespace DescargaXML.Tests.PortalSat;

public class ReglasPortalSatTests
{
    [Fact]
    public void LosVetosDeEscrituraComparanSinAcentosYPorPalabraDondeToca()
    {
        // Declaraciones y constancia: subcadena sin acentos.
        Assert.True(AyudasDeclaraciones.TextoProhibido("Generar línea de captura"));
        Assert.True(AyudasDeclaraciones.TextoProhibido("Presentación de la declaración"));
        // Sharing the word Generar with a vetoed text is not enough on its own.
        Assert.False(AyudasDeclaraciones.TextoProhibido("Generar Constancia"));
        // Null is allowed and simply gives false.
        Assert.False(AyudasDeclaraciones.TextoProhibido(null));
        Assert.True(AyudasDeclaraciones.EsBotonBuscar(" Buscar "));
        // Extra words around Buscar reject the text, while surrounding spaces did not.
        Assert.False(AyudasDeclaraciones.EsBotonBuscar("Buscar y enviar"));

        // Visor: palabras completas del texto, frases, y subcadenas del enlace.
        Assert.True(AyudasVisorSat.Vetado("Ver firma"));
        // Contains firma only inside a longer word, which the whole-word rule lets pass.
        Assert.False(AyudasVisorSat.Vetado("Confirmado"));
        Assert.True(AyudasVisorSat.Vetado("Aceptar declaración"));
        // Aceptar alone passes; only the phrase that adds declaración is vetoed.
        Assert.False(AyudasVisorSat.Vetado("Aceptar"));
        Assert.True(AyudasVisorSat.Vetado("Descargar", href: "/Factura/Cancelar.aspx"));
        Assert.True(AyudasVisorSat.Vetado("Descargar", onclick: "guardarDatos()"));
        // A harmless text, link and handler together pass.
        Assert.False(AyudasVisorSat.Vetado("Descargar", "/Factura/Descarga.aspx", "ver(1)"));

        // Buzón tributario: palabras exactas o raíces, nunca subcadenas.
        Assert.True(FlujoBuzonTributario.TextoProhibido("Firmar acuse"));
        Assert.True(FlujoBuzonTributario.TextoProhibido("Renombrar"));
        Assert.True(FlujoBuzonTributario.TextoProhibido("Mis pagos"));
        Assert.False(FlujoBuzonTributario.TextoProhibido("Aviso de notificación"));
        // Acuse on its own is allowed, so the veto on Firmar acuse comes from the verb.
        Assert.False(FlujoBuzonTributario.TextoProhibido("Acuse de notificación"));
        Assert.False(FlujoBuzonTributario.TextoProhibido("Bajar el acto"));

        // Buzón del IMSS: palabra completa sin acentos.
        Assert.True(VetoBuzonImss.Vetado("Aceptación de términos"));
        Assert.True(VetoBuzonImss.Vetado("¿Desea continuar? Sí"));
        Assert.False(VetoBuzonImss.Vetado("Firmas"));
        // Blank text is never vetoed.
        Assert.False(VetoBuzonImss.Vetado("  "));
    }

    [Fact]
    public void ElModalSeCierraSinAceptarLoVetadoYConElBotonPreferido()
    {
        // For an informational message, Aceptar is pressed even though Cerrar comes first in the
        // list.
        Assert.Equal("Aceptar", AyudasDeclaraciones.BotonModalAPulsar("No hay información", ["Cerrar", "Aceptar"]));
        // Once the message speaks of sending, Cerrar is chosen even though Aceptar comes first.
        Assert.Equal("Cerrar", AyudasDeclaraciones.BotonModalAPulsar("¿Desea enviar la declaración?", ["Aceptar", "Cerrar"]));
        // When only the accept button of a vetoed action exists, null means nothing is pressed.
        Assert.Null(AyudasDeclaraciones.BotonModalAPulsar("¿Desea firmar?", ["Aceptar"]));
        Assert.True(AyudasDeclaraciones.EsSinResultados("No hay información para esta consulta."));
        Assert.False(AyudasDeclaraciones.EsSinResultados("Ocurrió un error"));

        // Por texto en el orden preferido, aunque venga después; si no, el control sin texto o «x» de un diálogo.
        Assert.Equal(1, AyudasVisorSat.ElegirControlCierre([("Cerrar", false), (" Aceptar ", false)]));
        // With no preferred text, the winner among blank or x-labelled controls is the one inside
        // a dialog, at index 2.
        Assert.Equal(2, AyudasVisorSat.ElegirControlCierre([("", false), ("x", false), ("X", true)]));
        // Returns -1 when no control qualifies; Ver has text that is neither preferred nor an x.
        Assert.Equal(-1, AyudasVisorSat.ElegirControlCierre([("", false), ("Ver", true)]));
        // Labels are trimmed, × and null are skipped, and the label is returned without its
        // spaces.
        Assert.Equal("Cerrar", AyudasVisorSat.ElegirBotonModal(["×", " Cerrar ", null!]));
        Assert.Null(AyudasVisorSat.ElegirBotonModal(["Enviar"]));
    }

    [Fact]
    public void EjercicioPeriodicidadYPeriodoSeEligenSinConfundirUnoConOnce()
    {
        // Option text is trimmed before it is compared with the year, and the option value is
        // returned.
        Assert.Equal("b", AyudasDeclaraciones.ElegirEjercicio([("a", "2025"), ("b", " 2026 ")], 2026));
        Assert.Null(AyudasDeclaraciones.ElegirEjercicio([("a", "2025")], 2026));
        Assert.Equal("3", AyudasDeclaraciones.ElegirPeriodicidad([("B", "Bimestral"), ("3", "Mensual")]));
        // With no Mensual option, an option with empty text is picked over Anual.
        Assert.Equal("m", AyudasDeclaraciones.ElegirPeriodicidad([("A", "Anual"), ("m", "")]));
        Assert.Null(AyudasDeclaraciones.ElegirPeriodicidad([("A", "Anual")]));

        // Month 1 must not match option 11; the zero-padded value 01 matches, whatever its text.
        Assert.Equal("01", AyudasDeclaraciones.ElegirPeriodo([("11", "Noviembre"), ("01", "x")], 1));
        // Here the match comes from the text, a month name followed by the year.
        Assert.Equal("z", AyudasDeclaraciones.ElegirPeriodo([("y", "Noviembre"), ("z", "Diciembre 2026")], 12));
        // 13 is not a month, so no option matches it.
        Assert.Null(AyudasDeclaraciones.ElegirPeriodo([("13", "13")], 13));

        Assert.True(AyudasDeclaraciones.PeriodoCoincide(" Enero ", 1));
        Assert.True(AyudasDeclaraciones.PeriodoCoincide("01", 1));
        Assert.False(AyudasDeclaraciones.PeriodoCoincide("11", 1));
        // Month zero matches nothing.
        Assert.False(AyudasDeclaraciones.PeriodoCoincide("Enero", 0));
        Assert.Equal("Marzo 2026", AyudasDeclaraciones.NombrePeriodo(2026, 3));
        // Outside 1 to 12, the number itself is printed before the year.
        Assert.Equal("13 2026", AyudasDeclaraciones.NombrePeriodo(2026, 13));
    }

    [Fact]
    public void ElVisorConsultaSoloLosEjerciciosOfrecidosEnAmbosSentidosYReconoceSusRespuestas()
    {
        // A non-empty JSON list wins over the option texts.
        Assert.Equal([2024, 2025], AyudasVisorSat.EjerciciosOfrecidos("[2024, 2025]", ["2023"]));
        // With an empty list, option texts are trimmed, non-numbers and null are dropped,
        // duplicates are removed and the first-seen order is kept.
        Assert.Equal([2023, 2022], AyudasVisorSat.EjerciciosOfrecidos("[]", [" 2023", "Todos", null!, "2023", "2022"]));
        Assert.Null(AyudasVisorSat.EjerciciosOfrecidos(null, ["Todos"]));
        // Keeps the requested years that are offered, in requested order.
        Assert.Equal([2026, 2024], AyudasVisorSat.EjerciciosAConsultar([2026, 2023, 2024], [2024, 2025, 2026]));
        // With no known offer, every requested year is consulted.
        Assert.Equal([2023], AyudasVisorSat.EjerciciosAConsultar([2023], null));

        // Each year is paired with both directions, Emitidas first, and each distinct non-blank
        // trimmed type in first-seen order; blank types are dropped.
        Assert.Equal(
            [new CombinacionVisor(2025, SentidoVisor.Emitidas, "3"), new CombinacionVisor(2025, SentidoVisor.Emitidas, "I"),
             new CombinacionVisor(2025, SentidoVisor.Recibidas, "3"), new CombinacionVisor(2025, SentidoVisor.Recibidas, "I")],
            AyudasVisorSat.CombinacionesFacturas([2025], [" 3", "3", " ", "I"]));

        const string visor = "https://ptcvisorcfdiingegr.clouda.sat.gob.mx";
        // Responses are classified by host, path and method, and the query string does not matter.
        Assert.Equal(RespuestaVisor.SessionData, AyudasVisorSat.Clasificar(visor + "/Session/SessionData?x=1", "GET"));
        Assert.Equal(RespuestaVisor.Periodos, AyudasVisorSat.Clasificar(visor + "/api/Bridge/ObtienePeriodos", "POST"));
        Assert.Equal(RespuestaVisor.RfcAmpliado, AyudasVisorSat.Clasificar(visor + "/Session/RFCAmpliado", "POST"));
        Assert.Equal(RespuestaVisor.Ninguna, AyudasVisorSat.Clasificar("https://loginvisor.sat.gob.mx/Session/SessionData", "GET"));
        Assert.Equal(RespuestaVisor.Ninguna, AyudasVisorSat.Clasificar("https://visor.ejemplo.mx/Session/SessionData", "GET"));
    }

    [Fact]
    public void ElBuzonLeeFechasYLlegaALaPaginaDelRenglon()
    {
        // Dates are read as dd/MM/yyyy after trimming.
        Assert.Equal(new DateOnly(2026, 3, 5), FlujoBuzonTributario.LeerFecha(" 05/03/2026 "));
        Assert.Null(FlujoBuzonTributario.LeerFecha("2026-03-05"));
        // A day the month does not have gives null rather than an exception.
        Assert.Null(FlujoBuzonTributario.LeerFecha("31/02/2026"));

        Assert.Equal(1, FlujoBuzonTributario.PaginaDeRenglon(9, 10));
        // Row indices start at zero: with 10 rows per page, index 10 opens page 2.
        Assert.Equal(2, FlujoBuzonTributario.PaginaDeRenglon(10, 10));
        // A page size of zero still yields a page, 3 for row 23.
        Assert.Equal(3, FlujoBuzonTributario.PaginaDeRenglon(23, 0));
        // Negative rows go to the first page.
        Assert.Equal(1, FlujoBuzonTributario.PaginaDeRenglon(-4, 10));

        // The pairs fit two moves. Going forward clicks the difference, so 2 to 5 takes three
        // clicks. Going back restarts at page one and clicks forward from there, so 4 to 2 gives
        // (true, 1) and 5 to 1 gives (true, 0).
        Assert.Equal((false, 3), FlujoBuzonTributario.ClicsPaginador(2, 5));
        Assert.Equal((false, 0), FlujoBuzonTributario.ClicsPaginador(3, 3));
        Assert.Equal((true, 1), FlujoBuzonTributario.ClicsPaginador(4, 2));
        Assert.Equal((true, 0), FlujoBuzonTributario.ClicsPaginador(5, 1));
    }

    [Fact]
    public void ElAvisoDelBuzonDaElFolioDelAvisoYNoLaVersion()
    {
        // Fields are split on pipes. The expected folio is the field after V01, not the leading
        // 1.0. The last field is read day first, with hours and minutes.
        var aviso = LectorCadenaOriginalBuzon.LeerAviso("Cadena Original: ||1.0|V01|AV2026000123|AVISO|01|4567|05/03/2026 10:30||");
        Assert.Equal(new CadenaAvisoBuzon("AV2026000123", new DateTime(2026, 3, 5, 10, 30, 0)), aviso);
    }

    [Fact]
    public void LaTablaDeContabilidadLeeEncabezadosYFechasPartidosPorBr()
    {
        // The br tags inside the header and inside the date cell must be read through, so the date
        // and the time join into one value.
        const string html = """
            <table><tr><th>Folio</th><th>Periodo</th><th>Fecha de<br>Recepción</th></tr>
            <tr><td>12345678</td><td>2024-06</td><td>01/07/2024<br>10:11:12</td></tr></table>
            """;
        var fila = Assert.Single(LectorTablaContabilidad.Leer(html));
        // The period 2024-06 is split into a year and a month.
        Assert.Equal(("12345678", 2024, 6, new DateTime(2024, 7, 1, 10, 11, 12)), (fila.Folio, fila.Ejercicio, fila.Periodo, fila.FechaRecepcion));
    }

    [Fact]
    public void ElDiagnosticoTapaParametrosOcultosYContrasena()
    {
        // The values of rfc and bandera become …, even though bandera has no = sign. id and OPTION
        // stay, and the fragment is dropped.
        Assert.Equal("https://a.sat.gob.mx/p?id=5&rfc=…&OPTION=x&bandera=…",
            DiagnosticoPortal.EnmascararUrl("https://a.sat.gob.mx/p?id=5&rfc=XAXX010101000&OPTION=x&bandera#f"));
        Assert.Equal("https://a.sat.gob.mx/p", DiagnosticoPortal.EnmascararUrl("https://a.sat.gob.mx/p"));
        Assert.Equal("", DiagnosticoPortal.EnmascararUrl(null));
        // A relative URL gives a fixed marker instead of a masked URL.
        Assert.Equal("(url no válida)", DiagnosticoPortal.EnmascararUrl("relativa?rfc=X"));

        // Hidden inputs lose their value whatever the case of the markup and whether the value is
        // quoted; the text input keeps its own.
        Assert.Equal(
            """<INPUT name="t" TYPE="hidden" value=""><input type=hidden value=""><input type="text" value="queda">""",
            DiagnosticoPortal.SanearHtml(
                """<INPUT name="t" TYPE="hidden" value="abc"><input type=hidden value=tok123><input type="text" value="queda">"""));

        // Every occurrence of the secret is replaced, and a null secret leaves the text untouched.
        Assert.Equal("clave *** y ***", ClientePortalSat.Sanear("clave s3cr3t y s3cr3t", "s3cr3t"));
        Assert.Equal("clave s3cr3t", ClientePortalSat.Sanear("clave s3cr3t", null));
        // After trimming and masking, the text is three asterisks plus 600 letters, 603 characters
        // in all. It is cut to 500 characters plus an ellipsis, which gives 501.
        var recortado = ClientePortalSat.SanearYRecortar("  s3cr3t" + new string('a', 600), "s3cr3t");
        Assert.Equal(501, recortado.Length);
        Assert.StartsWith("***aaa", recortado);
        Assert.EndsWith("a…", recortado);
    }

    [Fact]
    public void ElVolcadoBorraLoViejoYLoQuePasaDelTopeYNombraElIntento()
    {
        var ahora = new DateTime(2026, 3, 15, 8, 9, 10, DateTimeKind.Utc);
        // The boundary is kept: a file exactly MaxEdad old stays, while one a second older than
        // thirty days is deleted.
        Assert.Equal(["viejo"], DiagnosticoPortal.SeleccionarBorrables(
            [("tope", ahora - DiagnosticoPortal.MaxEdad), ("viejo", ahora.AddDays(-30).AddSeconds(-1)), ("nuevo", ahora)], ahora));

        // 299 recientes y dos empatados más antiguos: se conserva el primero por nombre y cae el otro.
        var archivos = Enumerable.Range(0, DiagnosticoPortal.MaxArchivos - 1).Select(i => ($"r{i:D3}", ahora.AddMinutes(-i)))
            .Append(("empate-b", ahora.AddDays(-1))).Append(("empate-a", ahora.AddDays(-1)));
        // There is one file more than MaxArchivos, so one must go. Of the tied oldest pair, the
        // name that sorts later is deleted.
        Assert.Equal(["empate-b"], DiagnosticoPortal.SeleccionarBorrables(archivos, ahora));

        // The prefix is the name followed by the UTC date and time as yyyyMMdd_HHmmss.
        Assert.Equal("opinion_20260315_080910", DiagnosticoPortal.Prefijo("opinion", ahora));
        // This is set through the type, so it would carry into other tests unless the finally
        // block clears it. While set, the attempt number appears as i7.
        DiagnosticoIntento.Actual = new(7, TipoDocumentoPortalSat.Opinion);
        try
        {
            Assert.Equal("opinion_i7_20260315_080910", DiagnosticoPortal.Prefijo("opinion", ahora));
        }
        finally
        {
            DiagnosticoIntento.Actual = null;
        }
    }

    [Fact]
    public void LaRespuestaDeLaOpinionImssSoloDaElPdfConCodigoCero()
    {
        static string B64(string texto) => Convert.ToBase64String(Encoding.ASCII.GetBytes(texto));

        // Codigo in any letter case and given as text is accepted, and so are a trailing comma and
        // bytes before %PDF; the PDF starts at its header.
        var ok = LectorRespuestaOpinionImss.Leer($$"""{"Codigo":"0","documento":"{{B64("cabecera%PDF-1.7 cuerpo")}}",}""");
        Assert.Equal("%PDF-1.7 cuerpo", Encoding.ASCII.GetString(ok.Pdf!));
        Assert.Null(ok.Mensaje);

        Assert.Equal(new Respuesta(null, "No procede"), LectorRespuestaOpinionImss.Leer($$"""{"codigo":1,"mensaje":"No procede","documento":"{{B64("%PDF-1")}}"}"""));
        // 00 is not read as zero, so it is a rejection, and with no message a fixed text is used.
        Assert.Equal(new Respuesta(null, "El Buzón rechazó la descarga sin mensaje."), LectorRespuestaOpinionImss.Leer("""{"codigo":"00"}"""));
        // Code zero with a message but no document returns that message.
        Assert.Equal(new Respuesta(null, "Sin datos"), LectorRespuestaOpinionImss.Leer("""{"codigo":0,"mensaje":"Sin datos"}"""));
        Assert.Equal(new Respuesta(null, "El Buzón respondió sin documento."), LectorRespuestaOpinionImss.Leer("""{"codigo":0,"documento":" "}"""));
        Assert.Equal(new Respuesta(null, "El documento del Buzón no es base64 válido."), LectorRespuestaOpinionImss.Leer("""{"codigo":0,"documento":"@@@"}"""));
        Assert.Equal(new Respuesta(null, "El documento del Buzón no es un PDF."), LectorRespuestaOpinionImss.Leer($$"""{"codigo":0,"documento":"{{B64("hola")}}"}"""));

        // Non-JSON, an array, or an object with no code all give the default, with neither a PDF
        // nor a message.
        Assert.Equal(default(Respuesta), LectorRespuestaOpinionImss.Leer("<html>error</html>"));
        Assert.Equal(default(Respuesta), LectorRespuestaOpinionImss.Leer("[0]"));
        Assert.Equal(default(Respuesta), LectorRespuestaOpinionImss.Leer("""{"mensaje":"sin código"}"""));
    }

    [Fact]
    public void ElCerradorSoloAtrapaEjecutablesBajoLaCarpeta()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "ms-playwright");

        Assert.True(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "chromium", "chrome"), carpeta));
        // A trailing separator on the folder makes no difference.
        Assert.True(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "chromium", "chrome"), carpeta + Path.DirectorySeparatorChar));
        // .. segments are resolved before the check.
        Assert.True(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "a", "..", "chrome"), carpeta));
        // Sharing the folder's name as a prefix does not put a sibling folder inside it.
        Assert.False(CerradorNavegador.EstaDentro(Path.Combine(carpeta + "-extra", "chrome"), carpeta));
        Assert.False(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "..", "otra", "chrome"), carpeta));
        // The folder does not count as inside itself.
        Assert.False(CerradorNavegador.EstaDentro(carpeta, carpeta));
        // With the root as the folder, nothing counts as inside.
        Assert.False(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "chrome"), Path.GetPathRoot(carpeta)!));
        Assert.False(CerradorNavegador.EstaDentro(null, carpeta));
        // A null path or a blank folder gives false rather than an error.
        Assert.False(CerradorNavegador.EstaDentro(Path.Combine(carpeta, "chrome"), " "));

        // Una ruta relativa se resuelve contra la carpeta de trabajo, igual en ambos lados.
        Assert.True(CerradorNavegador.EstaDentro(Path.Combine("navegador", "chrome"), "navegador"));
        Assert.False(CerradorNavegador.EstaDentro(Path.Combine("navegador", "chrome"), Path.Combine(carpeta, "navegador")));
    }
}
