/*
 * Renders the help text for the first download plan of portal documents for a new company. It
 * covers the daily spread, the year options, progress display, pausing on failures, and what is
 * required before anything is scheduled. ExecuteAsync appends two unencoded HTML literals in
 * order, and the output does not change between requests.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;

    /// <summary>
    /// The identifier must match the path used to resolve the view. The metadata-update attribute
    /// makes a runtime update build a new type.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_PrimeraDescarga.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_PrimeraDescarga : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Nothing is awaited, so the method completes synchronously. The literals are written raw,
        /// so their tags must already be balanced across the two calls.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // The text caps downloads at 3 documents per day, weekends included. Seven documents
            // would therefore spread over three consecutive days as 3, 3 and 1. It also says two
            // consecutive failures pause the plan. This chunk ends inside the closing ul tag.
            WriteLiteral("<p>Aquí eliges qué documentos del portal del SAT y del IMSS se bajan por primera vez para esta empresa, y en qué días. Cada documento es un inicio de sesión en el portal.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Reparto:</strong> se bajan hasta 3 documentos por día, también sábado y domingo, para no saturar el portal. El reparto se calcula antes de confirmar.</li>\r\n    <li><strong>Años:</strong> el año actual y el anterior, las dos casillas marcadas por omisión. Constancia, opiniones y Buzón no dependen del año. En la declaración anual, el año actual es el último ejercicio declarable.</li>\r\n    <li><strong>Avance:</strong> cada renglón muestra su día y su estado. Lo que ya se bajó abre el documento en otra pestaña.</li>\r\n    <li><strong>Fallas:</strong> si fallan dos documentos seguidos (por ejemplo, porque la e.firma fue rechazada), el plan se pausa. Corrige la e.firma en Editar y pulsa Reanudar. Un documento que falló se puede reintentar; se reprograma para el día siguiente.</li>\r\n</u");
            // The leading "l>" completes the closing ul tag begun by the previous chunk. The two
            // writes must stay adjacent and in this order.
            WriteLiteral("l>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Sin e.firma completa (.cer, .key y contraseña) no se programa nada.</li>\r\n    <li>Mientras un plan tenga renglones sin terminar, aquí se ve su avance y no se puede programar otro.</li>\r\n    <li>Desde el alta, «Omitir» lleva a pedir las facturas del SAT sin programar estos documentos.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// These RazorInject properties are filled by the view activator before ExecuteAsync. The
        /// private setters keep them fixed.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
