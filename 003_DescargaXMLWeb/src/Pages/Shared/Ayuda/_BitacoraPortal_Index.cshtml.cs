/*
 * Emits a static Spanish help fragment for the portal attempt log. The log lists each attempt to
 * fetch a document from the SAT portal or the IMSS mailbox, with its result, the step where it
 * stopped and the screenshots kept on failure. ExecuteAsync writes two constant strings in
 * sequence: the first is a regular literal with escapes, the second a verbatim literal. It uses no
 * model or request data.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    using DescargaXML.Core;
    using DescargaXML.PortalSat;
    using DescargaXML.Dalriren;
    using DescargaXML.Web;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.EntityFrameworkCore;
    using System.Threading.Tasks;
    using DescargaXML.Web.Pages.Shared;

    /// <summary>
    /// Identifier ties this class to /Pages/Shared/Ayuda/_BitacoraPortal_Index.cshtml for view
    /// lookup.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_BitacoraPortal_Index.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__BitacoraPortal_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Completes synchronously; nothing is awaited.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Per the text, step 0 means the attempt failed before the browser opened (for example
            // on the e.firma or its password), so that row has no screenshot. Only finished
            // attempts carry a duration.
            WriteLiteral("<p>Muestra cada intento de bajar un documento del portal del SAT o del Buzón IMSS:" +
" cuándo se pidió, para qué empresa, quién lo pidió (o si fue automático o vía IA), si salió " +
"bien y, si falló, en qué paso se quedó.</p>\r\n\r\n<h3 class=\"h6\">Cómo leerla</h3>\r\n<ul>\r\n    <li><s" +
"trong>Resultado:</strong> Exitoso, Falló o En curso (en cola o en proceso). Solo los intento" +
"s que terminaron tienen duración.</li>\r\n    <li><strong>Paso:</strong> el paso del portal en" +
" el que se detuvo el intento. Paso 0 significa que falló antes de abrir el navegador (por ej" +
"emplo, la e.firma o su contraseña), así que no hay captura.</li>\r\n    <li><strong>Mensaje:</" +
"strong> el texto completo del intento, tal como lo guardó Control Agent.</li>\r\n</ul>\r\n\r\n<h3 c" +
"lass=\"h6\">Capturas</h3>\r\n<ul>\r\n    <li>Cuando un intento falla después de abrir el navegad" +
"or, Control Agent guarda una captura de cada página que tenía abierta, antes de cerrar la se" +
"sión. Cada página aparece como \"Página 1\", \"Página 2\"…, con <em>ver imagen</em> y <em>descarg" +
"ar HTML</em>.</li>");
            // A verbatim string: line breaks are literal and a quote is written as "", so an edit
            // must keep that doubling or the literal ends early. The text says screenshots are
            // kept 30 days, the default filter covers the last 30 days, and the filters live in
            // the page address.
            WriteLiteral(@"
    <li>El HTML se descarga como texto: no se ejecuta dentro de Control Agent. Sus campos ocultos vienen vacíos y las páginas de inicio de sesión del SAT solo guardan su dirección y su título.</li>
    <li>Las capturas se conservan 30 días. Después aparece ""La captura ya no está disponible"".</li>
</ul>

<h3 class=""h6"">Filtros</h3>
<ul>
    <li>Por omisión se muestran los últimos 30 días. Los filtros quedan en la dirección de la página, así que puedes guardarla o compartirla.</li>
    <li>Solo ves los intentos de las empresas que tienes asignadas.</li>
</ul>
");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Set through dependency injection before the page renders; the private setters keep them
        /// read-only to callers.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
