/*
 * Renders a brief, fixed Spanish explanation of the electronic accounting detail view. The text
 * says each row is one submission with its folio, that status moves from Recibido to Aceptado or
 * Rechazado, that two acknowledgements exist per submission, and that reviewing a period consults
 * the whole fiscal year. ExecuteAsync writes one verbatim literal followed by one regular literal,
 * and no model or helper is used.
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
    /// The identifier string is the path of _ContabilidadElectronica_Detalle.cshtml, used to find
    /// this class when that partial is rendered.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_ContabilidadElectronica_Detalle.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__ContabilidadElectronica_Detalle : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The body only writes text, so the method completes synchronously with no awaited work.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// Inside this verbatim string, quoted labels such as ""Tipo"" and ""Ajuste"" use doubled quotes
// and appear once each in the output. The piece breaks off mid-word before the next call.
WriteLiteral(@"<p>Los envíos de contabilidad electrónica de una empresa en un periodo, tal como los muestra el portal del SAT.</p>

<ul>
    <li>Cada renglón es un envío con su folio. ""Tipo"" es el archivo (catálogo, balanza, pólizas, auxiliar de folios o de cuentas) y ""Envío"" dice si fue normal o complementaria. El periodo ""Ajuste"" es el cierre del ejercicio.</li>
    <li><strong>Estatus:</strong> ""Recibido"" significa que el SAT lo recibió y aún no lo resuelve; después pasa a ""Aceptado"" o ""Rechazado"".</li>
    <li>Hay dos acuses por envío: el <strong>acuse de recibo</strong> y el <strong>acuse de aceptación/rechazo</strong>. Este último solo existe cuando el SAT ya resolvió, por eso el botón puede salir deshabilitado. Si el estatus cambia, el acuse se vuelve a bajar en la siguiente consulta.</li>
    <li><strong>Revisar este periodo</strong> consulta el portal con un inicio de sesión, pero trae todo el ejercicio, no solo este mes. No consulta si el periodo está marcado como no evaluado.</li>
    <li>Un folio con la m");
// Completes the split word and closes the list. This call switches to a regular string, so its
// quotes use backslash escapes.
WriteLiteral("arca de \"subida\" fue cargado a mano desde Subir documentos.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected services are assigned before rendering and are not used by this partial.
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
