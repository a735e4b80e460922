/*
 * Renders a fixed Spanish help note for the second-factor setup screen. It describes enrolling
 * with a QR code or a typed key, the six-digit codes that change every 30 seconds, ten single-use
 * recovery codes that are shown once and replaced when regenerated, and when the factor can or
 * cannot be turned off. ExecuteAsync writes a single verbatim literal and uses no model data.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_SegundoFactor.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_SegundoFactor.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path is what the Razor runtime matches to find this partial.
    /// CreateNewOnMetadataUpdate makes a hot-reload edit produce a fresh type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cuenta_SegundoFactor.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cuenta_SegundoFactor : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method has no await, which is why warning 1998 is disabled around it, and it runs to
        /// completion synchronously.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The text is emitted unencoded with the source file's own line breaks, since this is
            // a verbatim string. Its numbers (six digits, 30 seconds, ten codes) are plain text
            // only, so they change only if this literal is edited.
            WriteLiteral(@"<p>Pide un código de tu app de códigos (Google Authenticator, Microsoft Authenticator, Authy o similar) además de tu contraseña al entrar.</p>

<ul>
    <li>Para activarlo, escanea el código QR con la app o escribe la clave a mano, y confirma con el código de seis dígitos que muestra. Los códigos cambian cada 30 segundos.</li>
    <li>Al activarlo se generan diez códigos de recuperación. Guárdalos en un lugar seguro: cada uno sirve una sola vez, por si pierdes el teléfono. Se muestran una vez; si los pierdes, genera otros, y los anteriores dejan de servir.</li>
    <li>Para desactivarlo necesitas tu contraseña. Si un administrador exige el segundo factor en tu cuenta, no se puede desactivar.</li>
    <li>Un administrador puede quitarte el segundo factor; entonces lo vuelves a activar la próxima vez que entres.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The RazorInject properties are set by the view activator when the page is created, and
        /// their setters are private.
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
