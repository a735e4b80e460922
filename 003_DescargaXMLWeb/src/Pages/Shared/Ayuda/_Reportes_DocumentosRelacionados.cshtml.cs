/*
 * Renders a fixed block of Spanish help HTML for the related-documents report. The class is a
 * Razor page with a dynamic model, and its ExecuteAsync writes three literal strings, in order, to
 * the page output. Nothing is read from the model, the request or the injected helpers, so every
 * render produces the same markup.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda;

#pragma warning disable 1591

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Threading.Tasks;
using global::Microsoft.AspNetCore.Mvc;
using global::Microsoft.AspNetCore.Mvc.Rendering;
using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
using global::Microsoft.AspNetCore.Razor.Hosting;
#line hidden
[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_DocumentosRelacionados.cshtml")]
[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
internal sealed partial class Pages_Shared_Ayuda__Reportes_DocumentosRelacionados : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
{
    /// <summary>
    /// Set by the framework through the RazorInject attribute when the page is activated. The
    /// private setter keeps other code from replacing it.
    /// </summary>
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
    /// <summary>
    /// Typed over dynamic to match the page's dynamic model type.
    /// </summary>
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    /// <summary>
    /// Has no branches and no awaits, so the output depends only on the literals below and the
    /// order they are written in.
    /// </summary>
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
        // This literal stops mid-word at "co", and the next call begins with "n", so the page
        // reads "con". The calls must stay in this order. The limits of 10 levels and 300
        // documents are plain text here and are not read from any setting.
        WriteLiteral("<p>Muestra todo lo que está ligado a un CFDI, nivel por nivel, antes de que lo canceles o lo sustituyas: los CFDI que él menciona, los que lo mencionan y los complementos de pago que lo pagan.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Dos clases de liga:</strong> los CFDI relacionados del comprobante (con su tipo de relación: nota de crédito, devolución, sustitución, anticipo, etc.) y los documentos que paga un complemento de pago, con parcialidad, importe pagado y saldo.</li>\r\n    <li><strong>Ambos sentidos:</strong> cada renglón dice si el documento menciona al que buscaste (\"Relaciona a…\", \"Sustituye a…\", \"Pago parcialidad 2 de…\") o si lo mencionan a él (\"Relacionado por…\", \"Sustituido por…\", \"Pagada por…\").</li>\r\n    <li><strong>Niveles:</strong> el nivel 1 son los ligados directamente. El nivel 2 son los ligados a esos, y así hasta 10 niveles o 300 documentos; al llegar al tope aparece un aviso. Un documento que llega por varios caminos sale una sola vez, en el nivel más cercano, co");
        // This is a verbatim string, so doubled quotes stand for one quote and line breaks are
        // kept as typed, unlike the escaped \r\n in the other two calls. It ends with "Historia",
        // which the next call completes as "Historial".
        WriteLiteral(@"n todas sus ligas.</li>
    <li><strong>Solo dentro de la empresa elegida:</strong> la cadena no cruza empresas.</li>
    <li>Un documento que aparece como ""no descargado"" está mencionado por otro CFDI, pero no está en Control Agent; solo conoces su UUID, y no se pueden seguir sus propias ligas.</li>
    <li>Los cancelados también aparecen, con su estatus.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Buscar por UUID o por folio.</strong> El folio acepta serie y folio juntos (A-1234 o A1234) o solo el folio, sin distinguir mayúsculas. Si hay varias coincidencias, eliges una de la lista (hasta 20; si hay más, busca con el UUID o con la serie).</li>
    <li>Abrir el detalle, el PDF o el XML de cada documento de la cadena.</li>
    <li>Copiar la dirección de la página: conserva la empresa y el CFDI buscado.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Solo se encuentran CFDI que tengan al menos una liga. Uno sin ligas no aparece aquí; búscalo en el Historia");
        // Closes the last list item and the ul opened in the previous literal. Without it the list
        // would be left unclosed.
        WriteLiteral("l.</li>\r\n    <li>El reporte solo muestra la cadena: no sugiere el orden en que debes cancelar ni te dice si algo bloquea la cancelación.</li>\r\n    <li>Solo existe en pantalla; no tiene exportación.</li>\r\n</ul>\r\n");
    }
}
