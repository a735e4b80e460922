/*
 * Renders a fixed help fragment in Spanish for the monthly electronic-accounting view. The
 * fragment explains what the columns, file-type tags and status colors mean, which filing
 * deadlines are applied, how the automatic portal check runs, and what a user can start by hand.
 * The class derives from RazorPage<dynamic>, and its only method, ExecuteAsync, writes three
 * string literals one after another to the page output. It reads nothing from a model, ViewData or
 * its injected helpers, so the text changes only when these literals are edited.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_ContabilidadElectronica_Index.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_ContabilidadElectronica_Index.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier value is the path under which the Razor runtime registers this view, so a
    /// request for that partial path resolves to this class. CreateNewOnMetadataUpdate makes a
    /// hot-reload edit replace the type with a new one instead of patching it in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_ContabilidadElectronica_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__ContabilidadElectronica_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// ExecuteAsync is marked async but awaits nothing, which is why warning 1998 is suppressed
        /// around it. It finishes synchronously after the last WriteLiteral, so a caller awaiting
        /// it finds the whole fragment already written.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // WriteLiteral emits its text as-is, without HTML encoding. The tags therefore reach
            // the browser as markup, and any added text must itself be valid HTML, for example an
            // ampersand written as &amp;. The escapes are C# ones: \r\n becomes a line break in
            // the output and \" a double quote, so "Ajuste" is shown with its quotes.
            WriteLiteral("<p>Muestra, por empresa y mes, lo que la empresa ya envió al SAT de su contabilidad electrónica y si el SAT lo aceptó. Control Agent solo consulta el portal; no envía nada.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Las columnas</strong> son los 12 meses del ejercicio más \"Ajuste\" (el periodo 13, el cierre del ejercicio).</li>\r\n    <li><strong>Las etiquetas</strong> son los tipos de archivo enviados: CT catálogo, B balanza, PL pólizas, XF auxiliar de folios, XC auxiliar de cuentas. El color es el estatus que el SAT le dio: aceptado, recibido (el SAT aún no resuelve) o rechazado. Si un periodo tiene varios envíos del mismo tipo, se muestra el más reciente.</li>\r\n    <li><strong>\"Falta B\"</strong> aparece cuando el plazo del periodo ya venció y no hay balanza, y la empresa ya se consultó al menos una vez. <strong>\"Sin revisar\"</strong> es lo mismo pero sin ninguna consulta de la empresa, así que aún no se sabe si falta. Si ya hay balanza del periodo, estas marcas desaparecen.</li>\r\n    <li>");
            // The three literals form one continuous piece of HTML. The previous string ends with
            // an open "<li>", and this one ends partway through a tag, "<s", which the next call
            // completes as "<strong>". Keep the calls in this order and edit them as one text. As
            // a worked case from the deadline text, period 1 for a legal entity falls due on 3
            // March, moves to Monday if that is a weekend, and counts as overdue the next day.
            WriteLiteral("<strong>Plazos que usa Control Agent</strong> (regla 2.8.1.6): para los meses 1 a 12, el día 3 (personas morales) o el 5 (físicas) del segundo mes siguiente al periodo; el ajuste, el 20 de abril (morales) o el 22 de mayo (físicas) del año siguiente. Si cae en sábado o domingo, pasa al lunes. Se considera vencido al día siguiente.</li>\r\n    <li><strong>Automática:</strong> los días 8 a 12 de cada mes, a la hora configurada (por omisión 7:00, hora de México), se consulta el portal con la e.firma de las empresas que aún no tienen una consulta limpia ese mes (una consulta que terminó con aviso no cuenta y se reintenta). Una empresa tras otra, con pausa, y se detiene si el portal falla en la entrada con 2 empresas seguidas.</li>\r\n    <li>Cada consulta cubre el ejercicio anterior y el actual, guarda los envíos nuevos, actualiza el estatus de los que ya estaban y baja los acuses: el de recepción siempre, y el de aceptación o rechazo cuando el SAT ya resolvió (se vuelve a bajar si el estatus cambió).</li>\r\n    <li><s");
            // Finishes the "<strong>" tag split off from the previous literal and closes the first
            // list. It then adds the remaining two sections, each an h3 with class h6 followed by
            // a ul, in the same heading pattern used above.
            WriteLiteral("trong>Excluida:</strong> una persona marcó que esa empresa no lleva esa obligación en ese periodo; no se evalúa ni cuenta como faltante.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Revisar</strong> (por empresa) y <strong>Bajar todas</strong> consultan el portal en el momento. \"Bajar todas\" es un solo trabajo secuencial; omite las empresas con ambos ejercicios excluidos y te lo avisa. Debajo del nombre de cada empresa ves cuándo fue su último intento y cómo terminó.</li>\r\n    <li>Cada celda abre el detalle del periodo con los envíos y sus acuses.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo e.firma y un inicio de sesión por empresa; el SAT se pone lento con muchos accesos en un día.</li>\r\n    <li>Si el portal no entrega un acuse, puedes subir el PDF en Subir documentos.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The RazorInject properties are filled in by the Razor view activator when the page
        /// instance is created. Their setters are private, so code outside the class cannot replace
        /// them afterwards.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is typed IHtmlHelper&lt;dynamic&gt; to match the page's dynamic model type
        /// argument.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
