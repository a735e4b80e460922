/*
 * Writes a short, fixed help fragment for the company catalogue. It explains the ADD GUID, the
 * active and inactive states, the document type, editing and the search box. ExecuteAsync appends
 * two raw HTML literals in order, and nothing varies between requests.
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
    /// The path must match the one callers use to find this help view; a runtime metadata update
    /// replaces the type rather than patching it.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_Index.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_Index : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        public override async Task ExecuteAsync()
        {
            // This chunk ends mid-word ("f"), and the next call completes it as "filtra". The two
            // writes must stay adjacent and in this order.
            WriteLiteral("<p>Este es el catálogo de empresas que Control Agent atiende. Solo los administradores entran aquí; el resto de los roles ve únicamente las empresas que les asignan.</p>\r\n\r\n<ul>\r\n    <li><strong>El GUID del ADD</strong> es lo que une a la empresa con su espacio en el ADD: hacia él se suben los CFDI y con él se leen y actualizan sus estatus.</li>\r\n    <li><strong>Activa / Inactiva:</strong> una empresa inactiva sigue en la lista, pero queda fuera de las descargas del SAT, de los documentos del portal y de la revisión de pendientes, y deja de aparecer en los selectores de empresa. Sus CFDI ya descargados se conservan. Aquí no se borran empresas: desactivarla es la forma de retirarla.</li>\r\n    <li><strong>Tipo documento</strong> es el tipo de documento con el que se suben los CFDI de esa empresa al ADD y se actualizan sus estatus (normalmente CFDI).</li>\r\n    <li><strong>Editar</strong> cambia los datos y la e.firma; el responsable y los apoyos no se cambian aquí, sino en Asignación.</li>\r\n    <li>El buscador f");
            // The final chunk closes the list opened in the previous one, so the emitted markup is
            // only balanced once both calls have run.
            WriteLiteral("iltra por RFC o razón social mientras escribes, solo en esta lista.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// These RazorInject properties are set by the view activator before rendering. The private
        /// setters prevent reassignment from outside.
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
