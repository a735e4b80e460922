/*
 * Renders a fixed block of Spanish help HTML for the SQL Server connection settings screen. The
 * text tells users that the connection is tested before anything is saved, that saving restarts
 * the service and forces a new sign-in, and that the password is never shown again. ExecuteAsync
 * writes the text in two consecutive literal pieces. It reads no model, view data or injected
 * service, so every render produces the same output.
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
    /// The identifier is the partial's path under Pages/Shared/Ayuda, and a view looked up by that
    /// path resolves to this class.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Configuracion_ConexionSql.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Configuracion_ConexionSql : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method contains no await, so its task is already complete when it returns. Warning
        /// 1998 is switched off around it for that reason.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// WriteLiteral emits the string unencoded, so the tags go out as real markup. The double quotes
// around h6 are backslash-escaped because this is a regular string literal.
WriteLiteral("<p>Cambia el usuario y la contraseña con los que Control Agent entra a SQL Server. Solo existe en instalaciones hechas con el instalador; si tu instalación entra con autenticación de Windows, esta página no está disponible.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Antes de guardar se prueba la conexión.</strong> El usuario debe poder escribir en la base de Control Agent (ser sysadmin o db_owner) y leer la base del directorio del ADD y la de datos generales de CONTPAQi. Si algo falla, no se guarda nada y la pantalla te dice qué base o permiso falta.</li>\r\n    <li><strong>Al guardar, Control Agent se reinicia</strong> unos segundos después y la pantalla te lleva sola al inicio de sesión: tendrás que volver a entrar.</li>\r\n    <li><strong>El servidor y la base se muestran, pero no se cambian aquí.</strong> La contraseña nunca se vuelve a mostrar: cada vez debes escribirla completa, junto con su confirmación.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Como el reinicio d");
// Continues the word cut at the end of the previous literal. The two calls must stay in this order
// because both append to the same output with nothing added between them.
WriteLiteral("etiene el programa, conviene hacerlo cuando no haya descargas ni consultas a portales en curso.</li>\r\n    <li>Si cambiaste la contraseña en SQL Server, cámbiala aquí a la vez: mientras no coincidan, Control Agent no puede abrir su base.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills each RazorInject property before ExecuteAsync runs. The
        /// default! initializer only silences nullable warnings, and this partial reads none of
        /// them.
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
