/*
 * Renders a short, fixed Spanish help note for the password-change screen. The note covers the
 * rules for a new password, which other sessions are signed out, and the fact that each change is
 * logged without storing the password. ExecuteAsync writes the whole fragment in a single literal
 * and uses no model.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Contrasena.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Contrasena.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path is how the Razor runtime maps a request for this partial to this class.
    /// CreateNewOnMetadataUpdate makes a hot-reload change swap in a new type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cuenta_Contrasena.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cuenta_Contrasena : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method is async only to fit the ExecuteAsync signature. It awaits nothing, hence the
        /// 1998 suppression, and it completes synchronously.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // This is a verbatim @"" string, so its line breaks are copied from the source file's
            // own line endings rather than written as \r\n escapes. A double quote would have to
            // be doubled ("") to appear in the text. WriteLiteral does not encode the text, so the
            // <p>, <ul> and <li> tags render as markup.
            WriteLiteral(@"<p>Cambia la contraseña con la que entras a Control Agent.</p>

<ul>
    <li>Necesitas escribir tu contraseña actual. La nueva debe tener al menos 8 caracteres, coincidir con su confirmación y ser distinta de la actual.</li>
    <li>Al cambiarla, las demás sesiones que tengas abiertas (otro navegador o equipo) dejan de ser válidas y piden entrar de nuevo; la sesión desde la que lo haces sigue abierta.</li>
    <li>Cada cambio queda registrado en la bitácora, sin guardar la contraseña.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The RazorInject properties are assigned by the view activator when the page is created,
        /// and their setters are private.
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
