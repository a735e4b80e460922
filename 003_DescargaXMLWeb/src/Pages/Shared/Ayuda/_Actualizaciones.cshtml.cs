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
    /// The Identifier is the view path Razor uses to find this class, so it must equal the .cshtml
    /// path. CreateNewOnMetadataUpdate makes hot reload build a fresh type when this one's metadata
    /// changes.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Actualizaciones.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Actualizaciones : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Nothing is awaited, so the returned Task is already complete when the method returns.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // WriteLiteral emits the text without HTML encoding, so its tags render as markup. The
            // joined literals are constants, and the \r\n and \" escapes must stay escaped when
            // the wording is edited.
            WriteLiteral("<p>Muestra las versiones de Control Agent que PELTERIO publicó para este servidor. Solo o" +
"s administradores entran aquí.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <" +
"li><strong>Críticas:</strong> Control Agent las aplica sola entre las 2:00 y las 5:00 (hor" +
"a del servidor).</li>\r\n    <li><strong>Opcionales:</strong> las aplicas tú cuando quieras " +
"con Aplicar ahora.</li>\r\n    <li><strong>Aplicar ahora:</strong> pide la actualización de " +
"inmediato. Empieza en un minuto, o al terminar la descarga en curso; el sitio se detiene uno" +
"s minutos mientras se instala.</li>\r\n    <li><strong>Reversión:</strong> si algo falla dura" +
"nte la instalación, Control Agent vuelve solo a la versión anterior.</li>\r\n    <li><strong>" +
"Licencia:</strong> para recibir actualizaciones hace falta la licencia activada. Con la lice" +
"ncia vencida o bloqueada no llegan.</li>\r\n    <li><strong>Servicio:</strong> el servicio de" +
" actualización debe estar corriendo; si está detenido, las actualizaciones no se aplican.</l" +
"i>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>En una copia de prueba no se" +
" aplican actualizaciones.</li>\r\n    <li>Control Agent solo envía a PELTERIO la licencia y la v" +
"ersión instalada; nunca RFC ni datos de tus empresas.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Razor's activator fills these RazorInject properties from the request services before
        /// ExecuteAsync runs. The private setters keep other code from swapping them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
