/*
 * Renders a fixed Spanish help fragment for the history of one bulk-download request. It explains
 * how the request's steps are listed by date, with consecutive repeated messages collapsed into
 * one row, how CFDI outcomes are counted per step, that only the first 100 errors are listed, and
 * that the log keeps 12 months. ExecuteAsync writes a verbatim literal and then a short regular
 * one that finishes its last sentence, and it reads no model.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_DescargasSat_Historial.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_DescargasSat_Historial.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path maps this partial view path to the class for the Razor runtime.
    /// CreateNewOnMetadataUpdate makes a hot-reload edit produce a new type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_DescargasSat_Historial.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__DescargasSat_Historial : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// No await occurs, hence the 1998 suppression, and the method finishes synchronously.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // As a worked reading of the collapsing rule in the text, a "still processing" message
            // repeated five times in a row appears once as "5 veces" with its first and last
            // timestamps. The verbatim text ends partway through "Pa", so the next call must
            // follow directly.
            WriteLiteral(@"<p>Aquí ves, paso por paso, lo que Control Agent registró para una solicitud de Descarga Masiva: cuándo se envió, cuántas veces se verificó, qué respondió el SAT y qué pasó con cada CFDI al cargarlo al ADD.</p>

<h3 class=""h6"">Cómo leerlo</h3>
<ul>
    <li><strong>Pasos de la solicitud:</strong> en orden de fecha. Cuando el mismo mensaje se repitió seguido, aparece una sola vez con ""N veces"" y las fechas de la primera y la última repetición (por ejemplo, mientras el SAT seguía procesando).</li>
    <li><strong>Por CFDI:</strong> cuenta cuántos CFDI de la solicitud salieron bien en cada paso (carga al ADD, estatus en el ADD o en el SAT) y cuántos tuvieron error.</li>
    <li><strong>CFDI con error:</strong> el UUID y el mensaje de cada error. Se muestran los primeros 100.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>La bitácora conserva 12 meses. Si la solicitud es más antigua, verás que sus eventos ya se depuraron.</li>
    <li>Esta página solo consulta; no vuelve a llamar al SAT. Pa");
            // Completes "Pa" plus "ra reintentar" and closes the list. \r\n here are escapes
            // because this is a regular string, not a verbatim one.
            WriteLiteral("ra reintentar, usa los botones de Descargas del SAT.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected by the view activator through RazorInject, with private setters so only it
        /// assigns them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
