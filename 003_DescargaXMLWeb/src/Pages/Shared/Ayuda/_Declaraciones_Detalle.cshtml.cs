/*
 * Renders a fixed Spanish help fragment for the detail of one company, filing family and period.
 * It explains how the cell status and its reason are shown, that only the latest return by filing
 * date decides payment status, what each payment label means, and when a fresh portal check of the
 * period is offered. ExecuteAsync writes a verbatim literal followed by a regular one that
 * continues the same list item, and uses no model.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Declaraciones_Detalle.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Declaraciones_Detalle.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path links this class to that partial view path for the Razor runtime.
    /// CreateNewOnMetadataUpdate makes hot reload create a new type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Declaraciones_Detalle.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Declaraciones_Detalle : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method is async without any await, hence the 1998 suppression, and it completes
        /// synchronously after both writes.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Inside this verbatim string a quote is written doubled, so ""Pagado"" renders as
            // "Pagado". The string ends partway through a word with "Un aviso amarillo i", so the
            // rendered sentence depends on the next call following immediately.
            WriteLiteral(@"<p>El detalle de una empresa, una familia y un periodo: por qué la celda tiene ese estado y qué documentos hay.</p>

<ul>
    <li>Arriba ves el estado y su motivo (por ejemplo, la fecha de la consulta que no encontró declaración, o el importe y el número de operación que falta pagar).</li>
    <li>La tabla lista todas las declaraciones del periodo, normales y complementarias. <strong>Para el estado de pago solo cuenta la más reciente</strong> (por fecha de presentación); las anteriores quedan de historial.</li>
    <li><strong>Pago:</strong> ""Pagado"" cuando el portal la muestra pagada o subiste el comprobante; ""No pagado"" si hay importe a cargo (o línea de captura) sin pago; ""No aplica"" si no hay importe. ""Sin confirmar"" se trata igual que ""No pagado"" para el estado de la celda. La DIOT muestra el estatus del SAT en lugar del pago.</li>
    <li>Los enlaces PDF son la declaración, su acuse y el comprobante de pago. La marca de ""subida"" indica que alguien la cargó a mano.</li>
    <li>Un aviso amarillo i");
            // Supplies the rest of the word split off by the previous literal ("i" plus "ndica").
            // This literal is a regular string, so line breaks are written as \r\n and quotes as
            // \", unlike the verbatim string before it. Both strings go out unencoded as one
            // continuous list.
            WriteLiteral("ndica que el SAT no entregó algún PDF; el enlace te lleva a Subir documentos.</li>\r\n    <li><strong>Revisar este periodo</strong> hace una consulta nueva al portal (un inicio de sesión) y solo está disponible para periodos ya vencidos y desde 2022; para la DIOT, desde julio de 2025.</li>\r\n    <li>\"Obligaciones de la constancia\" muestra lo que se leyó de la constancia para esta familia; es la base de \"Aplica / No aplica\".</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Assigned by the Razor view activator through RazorInject, with private setters.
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
