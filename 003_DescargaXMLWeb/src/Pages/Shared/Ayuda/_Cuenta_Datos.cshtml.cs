/*
 * Renders a fixed Spanish help note for the personal-data screen. It explains that the e-mail
 * address is what turns on notices and must not repeat another user's address, that role, team and
 * position are shown read-only, which fields are required, and that changes are logged.
 * ExecuteAsync writes one verbatim literal and reads nothing else.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Datos.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Datos.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path registers this class as the view for that partial path.
    /// CreateNewOnMetadataUpdate makes hot reload replace the type instead of updating it.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cuenta_Datos.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cuenta_Datos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Declared async with no await, hence the 1998 suppression. The fragment is fully written
        /// by the time the returned task is observed.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The verbatim string keeps the source file's line breaks in the output. Because
            // WriteLiteral skips HTML encoding, any characters with HTML meaning that are added
            // here must be escaped by hand.
            WriteLiteral(@"<p>Tu nombre y tus datos de contacto. Cada quien edita solo los suyos.</p>

<ul>
    <li><strong>El correo es lo que activa tus avisos:</strong> el resumen de pendientes y el correo de prueba se mandan a esta dirección. Sin correo no te llega nada. No puede repetirse con el de otro usuario.</li>
    <li>El rol, el equipo y el puesto solo los cambia un administrador; aquí se ven, pero no se editan.</li>
    <li>El nombre es obligatorio; el teléfono es opcional.</li>
    <li>Cada cambio queda registrado en la bitácora.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator injects these through RazorInject when the page is created, and the
        /// private setters keep them fixed afterwards.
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
