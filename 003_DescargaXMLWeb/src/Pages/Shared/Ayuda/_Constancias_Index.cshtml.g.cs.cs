/*
 * Writes static Spanish help for the monthly tax-status certificate page. The text covers
 * automatic download on days 1 to 5, one attempt per company per day, the run stopping after login
 * errors in 2 consecutive companies, what the month cell shows, and the manual Bajar ahora and
 * Bajar todas actions. ExecuteAsync emits three literal pieces in order, and the output never
 * varies because no data is read.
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
    /// Associates this class with /Pages/Shared/Ayuda/_Constancias_Index.cshtml for view lookup.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Constancias_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Constancias_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method is async only by signature. It awaits nothing and returns a completed task.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// The text "se reintenta mañana (N de 5)" keeps a literal N, because WriteLiteral does no
// substitution. Per the text, a failure on day 1 leads to retries on days 2 through 5, then none.
WriteLiteral("<p>Guarda la constancia de situación fiscal de cada empresa, mes por mes. Además de ser el documento, su lista de obligaciones es lo que Control Agent usa para saber qué declaraciones debe presentar cada empresa.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Automática:</strong> del día 1 al 5 de cada mes, a la hora configurada (por omisión 7:00, hora de México), se baja del portal del SAT con la e.firma la constancia de las empresas activas que aún no tienen la del mes. Es un intento por empresa al día: si falla el día 1, se reintenta los días 2 a 5 solo en las que siguen sin constancia (la celda dice \"se reintenta mañana (N de 5)\"). Pasado el día 5 ya no insiste sola.</li>\r\n    <li><strong>Las empresas van una tras otra</strong>, con pausa entre ellas. Si el portal responde con error de entrada en 2 empresas seguidas, la corrida se detiene y el resto se intenta en la siguiente. Cada intento inicia sesión una vez, consulta y cierra la sesión.</li>\r\n    <li><strong>La celda del mes</strong> ");
// Starts mid-sentence from the prior literal. The quoted cell labels Lista and Pendiente are
// written with backslash escapes inside this regular string.
WriteLiteral("muestra \"Lista\" cuando ya hay una constancia de ese mes (el mes es el de la fecha en que se bajó). Un clic baja el PDF; si hay varias del mismo mes, se despliega una lista. Pasando el cursor ves cuándo se bajó y si fue automática, manual o subida a mano. El mes en curso sin constancia muestra \"Pendiente: se baja el día 1\" o el estado del intento.</li>\r\n    <li><strong>Obligaciones:</strong> al guardar una constancia (bajada o subida), Control Agent lee su tabla de obligaciones. Si esa lectura falla, la constancia queda guardada y la lectura queda pendiente de hacerse.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Bajar ahora</strong> (por empresa) y <strong>Bajar todas</strong> piden la constancia en el momento, sin esperar al día 1. Bajar todas es un solo trabajo secuencial, solo con las empresas que tienes asignadas, con e.firma completa y sin otra descarga en curso. Si la constancia del mes ya se había bajado, el intento se omite para no iniciar sesión otra vez.</li>\r\n    <l");
// Finishes the last list item from the previous piece and closes both lists, so all three calls
// must run together and in this order.
WriteLiteral("i>Si el portal no la entrega, puedes subir el PDF en Subir documentos.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Se usa solo la e.firma de la empresa, sin CIEC ni captcha, y solo se consulta.</li>\r\n    <li>El SAT y otros portales se vuelven lentos con muchos accesos al día; evita repetir \"Bajar todas\".</li>\r\n    <li>Cambiar el Año solo cambia lo que ves; no baja nada.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The activator sets these properties. Until then they hold null despite the default!
        /// initializer.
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
