/*
 * Renders a fixed Spanish help fragment about the e-mail digest of pending items. It covers how
 * often the digest is sent, which severity levels it includes, what it contains, the extra
 * sections given by role, and the bell icon that uses the same levels. ExecuteAsync writes two
 * consecutive string literals and uses no model or helper, so the help text changes only when
 * these literals change.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Avisos.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Cuenta_Avisos.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path is the key the Razor runtime uses to locate this partial.
    /// CreateNewOnMetadataUpdate makes hot reload create a new type rather than edit this one in
    /// place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cuenta_Avisos.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cuenta_Avisos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Suppressing warning 1998 covers an async method with no await. The returned task is
        /// already complete when the method returns.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Text is written unencoded, so the inline tags render as HTML, and \" and \r\n are C#
            // escapes for quotes and line breaks. As a worked reading of the 50-row limit in the
            // text, a section with 63 items shows 50 rows followed by "y 13 más". This literal
            // ends partway through a word, "lo v", which the next call completes.
            WriteLiteral("<p>Eliges cada cuánto y con qué severidad te llega por correo el resumen de tus pendientes. La campana de la barra superior usa los mismos niveles.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Frecuencia:</strong> diario (lunes a viernes), lunes-miércoles-viernes, semanal (lunes) o nunca. Sábado y domingo no se envía nada. La hora la define un administrador para todos.</li>\r\n    <li><strong>Los pendientes de severidad Alta siempre te llegan,</strong> como mínimo cada lunes, incluso si eliges \"Nunca\". Media y Baja los recibes solo si los marcas (por omisión, Media sí y Baja no).</li>\r\n    <li><strong>Qué entra:</strong> pendientes abiertos y no pospuestos de las empresas activas que puedes ver: vencidos, que vencen hoy, de los próximos 7 días y los nuevos desde tu último resumen. Cada sección muestra hasta 50 renglones y el resto sale como \"y N más\". Si no hay nada que avisar, no se te manda correo.</li>\r\n    <li><strong>Según tu rol:</strong> los supervisores ven además \"De mi equipo\" (lo v");
            // Continues the word cut off by the previous call ("v" plus "encido"), so the two
            // calls must stay adjacent and in order. Moving either one would split the word in the
            // rendered page.
            WriteLiteral("encido o de severidad Alta de su equipo, sin importar los niveles que hayan marcado) y los administradores, \"Sin responsable\".</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Sin correo capturado en \"Mis datos\" no te llega nada, y el botón de enviar queda deshabilitado.</li>\r\n    <li>\"Enviarme mi resumen ahora\" manda el de hoy sin esperar a tu día de envío; no cuenta como el resumen del día, así que no evita el envío normal.</li>\r\n    <li>La campana puede tardar hasta un minuto en reflejar un cambio de pendientes.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled in by the Razor view activator through RazorInject, with private setters so only
        /// that activator assigns them.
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
