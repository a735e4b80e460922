/*
 * Writes the help text for requesting again PDFs that are marked as missing from the file store.
 * It describes the recoverable versus unavailable table, the daily cap on logins, progress
 * tracking and the prerequisites. ExecuteAsync emits two raw HTML literals in sequence and takes
 * no model, so the output is fixed.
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
    /// The path must equal the one callers use to find this help view; a runtime metadata update
    /// replaces the type instead of patching it.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_RecuperarPdf.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_RecuperarPdf : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        public override async Task ExecuteAsync()
        {
            // The text reuses the first-download spread of at most 3 logins per day, weekends
            // included. This chunk ends mid-word in "Editar", which the next call completes.
            WriteLiteral("<p>Aquí vuelves a pedir al portal del SAT los PDF que se perdieron al mover Control Agent a otro servidor: la carpeta del almacén llegó incompleta y la liga dice «Faltante».</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Tabla:</strong> cada fila es un documento y su año o periodos. Separa lo que se puede volver a pedir de lo que el SAT ya no entrega.</li>\r\n    <li><strong>Botón:</strong> vuelve a pedir lo recuperable, hasta 3 accesos por día, también sábado y domingo. El reparto es el mismo que el de la primera descarga.</li>\r\n    <li><strong>Ya no los entrega el SAT:</strong> esos PDF quedan marcados como no disponibles. Su registro se queda en el historial y su liga explica que se perdieron.</li>\r\n    <li><strong>Avance:</strong> mientras el plan tenga renglones sin terminar, aquí se ve su avance con el origen «Recuperación de PDF».</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Sin e.firma completa (.cer, .key y contraseña) no se puede volver a pedir nada. Súbela en Edita");
            // The opening "r." finishes "Editar." from the previous chunk, so the two writes must
            // run consecutively. The text also states that CFDI XML files are recovered elsewhere,
            // not on this page.
            WriteLiteral("r.</li>\r\n    <li>Mientras haya un plan en curso no se programa otro.</li>\r\n    <li>Los XML de CFDI no se recuperan aquí: se vuelven a descargar desde Descargas del SAT.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// The view activator sets these RazorInject properties before rendering. The private
        /// setters prevent reassignment from outside the class.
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
