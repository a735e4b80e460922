/*
 * Writes constant Spanish help markup for the form that asks the SAT for one company's CFDI over a
 * date range. The markup explains that one submission yields two requests, what the all-companies
 * option does, the choice between the ZIP and metadata, and what each result notice means.
 * Rendering is one ExecuteAsync pass made of two literal writes. The untyped model and the
 * injected helpers play no part in the output.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line hidden
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(1,65) "/Pages/Shared/Ayuda/_DescargasSat_Nueva.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,57) "/Pages/Shared/Ayuda/_DescargasSat_Nueva.cshtml"
using Microsoft.AspNetCore.Mvc.ViewComponents;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Identifier links this class to "/Pages/Shared/Ayuda/_DescargasSat_Nueva.cshtml" for view
    /// lookup; the metadata-update attribute makes hot reload create a fresh type on edit.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_DescargasSat_Nueva.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__DescargasSat_Nueva : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Contains no await, so it runs to completion synchronously, and its output is the two
        /// fixed strings below, always in the same order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // This write ends in the middle of a tag, with a bare "<", and the next call supplies
            // "li>". The two calls must stay adjacent and in this order, or the last list item
            // comes out as broken markup. The 2000-result split threshold quoted here is text, not
            // a value read from configuration.
            WriteLiteral("<p>Pide al SAT los CFDI de una empresa y un rango de fechas. Es la versión manual de lo que la sincronización programada hace todos los días.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li>Si llegas desde el alta de una empresa, el rango ya trae el ejercicio actual y el anterior. Nada se pide al SAT hasta que pulses «Solicitar descarga».</li>\r\n    <li>Un solo envío genera <strong>dos solicitudes</strong>: emitidas y recibidas. El SAT no acepta ambas en una misma solicitud, así que verás dos renglones en Descargas del SAT.</li>\r\n    <li><strong>Empresa:</strong> el buscador filtra por nombre o RFC, y cada empresa aparece como \"Nombre — RFC\".</li>\r\n    <li><strong>Todas las empresas:</strong> pide lo mismo (servicio, contenido y rango) para cada empresa activa con e.firma completa, vigente y que no sea CSD. La página responde al momento con cuántas se pidieron y, aparte, las omitidas con su motivo (por ejemplo, la e.firma vencida). Las solicitudes se hacen en segundo plano, una empresa tras otra, y cad" +
                    "a una aparece en Descargas del SAT.</li>\r\n    <li>Por omisión se pide el ZIP de CFDI completo. Si eliges Metadatos, primero se recibe la lista de UUID y después se bajan los XML que falten. Si el rango trae más de 2000 resultados, Control Agent lo parte solo en rangos menores; no tienes que dividirlo tú.</li>\r\n    <li>El aviso al enviar dice cómo quedó cada una: \"solicitud enviada\" (el SAT la aceptó y la verás avanzar), \"cuota excedida\" (queda como Pendiente de reintento, sin intentarse sola) o \"falló\" con el motivo.</li>\r\n    <li>Se usa la e.firma guardada de la empresa; si le falta el certificado, la llave o la contraseña, la solicitud falla de inmediato.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>El SAT puede tardar de unos minutos a más de una hora. Puedes cerrar la página: la verificación y la descarga siguen en segundo plano.</li>\r\n    <li>Cada envío gasta cuota del SAT. Pide rangos que necesites y no repitas el mismo rango mientras la solicitud anterior sigue esperando.</li>\r\n    <");
            // Completes the item started above and closes the list; the "\r\n" sequences only
            // shape the emitted source and do not affect layout.
            WriteLiteral("li>Los CFDI que ya tenías no se duplican: al descargar se cuentan como \"ya existían\".</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Filled by the Razor activator from the service container after the page is created;
        /// private set and default! reflect that it is empty until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// URL helper supplied by injection; the help text has no computed links.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// View-component helper, present for the page contract but unused by this body.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// JSON helper, unused because no script block is emitted.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Typed HTML helper over object; the literal writes bypass it entirely.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
