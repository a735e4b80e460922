/*
 * Outputs a short, unchanging Spanish help section for the analysis Word template page. The text
 * explains that a .docx of up to 10 MB without macros is accepted, that an invalid file is
 * rejected while the previous template is kept, and that removing it falls back to a generic
 * layout. ExecuteAsync writes two literal pieces back to back, and nothing else in the class takes
 * part in rendering.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #line default
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    /// <summary>
    /// The path string links this class to _Configuracion_FormatoAnalisis.cshtml, and a view
    /// request for that path is served by this type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Configuracion_FormatoAnalisis.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Configuracion_FormatoAnalisis : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Returns a completed task without awaiting anything, because the body makes only
        /// synchronous writes.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// The text states limits such as 10 MB and no .docm files. They are not enforced here, because
// this code only prints the sentence. The literal ends inside an open <ul>, which the next call
// finishes.
WriteLiteral("<p>Es el documento de Word que el análisis financiero usa como base: sus estilos, su encabezado y su pie. Solo los administradores entran aquí. El contenido del documento se ignora.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Qué se guarda:</strong> un archivo .docx de hasta 10 MB, sin macros. Los .docm no se aceptan.</li>\r\n    <li><strong>Si el archivo no sirve:</strong> Control Agent lo rechaza con el motivo y conserva el formato que ya estaba.</li>\r\n    <li><strong>Sin formato:</strong> el Word sale con un formato genérico y sobrio.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Subir o reemplazar:</strong> elige el archivo y pulsa Subir. Los Word que generes después usan el formato nuevo.</li>\r\n    <li><strong>Descargar el actual:</strong> baja el formato guardado para revisarlo o editarlo.</li>\r\n    <li><strong>Quitar formato:</strong> vuelve al genérico. Los Word que ya descargaste no cambian.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    ");
// Supplies the last list item and the closing </ul>. Dropping or reordering this call leaves the
// list unclosed in the page.
WriteLiteral("<li>Los Word ya generados no se actualizan solos: se vuelven a generar para que usen un formato nuevo.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These RazorInject properties are set from dependency injection by the view activator,
        /// and this view does not read them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}


#pragma warning restore 1591
