/*
 * Renders the fixed Spanish help fragment for the tax-returns dashboard, which has monthly, DIOT
 * and annual tabs. The text explains where the filing obligations come from, the due dates it
 * describes, each cell state, the payment rule, the automatic review windows, and the manual
 * review and "download all" actions. ExecuteAsync writes four literals in order, mixing verbatim
 * and regular strings, and together they form one continuous HTML fragment. It reads no model
 * data.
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
#line 1 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Declaraciones_Index.cshtml"
using DescargaXML.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/builder/dev/app/web/Pages/Shared/Ayuda/_Declaraciones_Index.cshtml"
using DescargaXML.Web.Pages.Shared;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier path is the key under which the Razor runtime registers this partial.
    /// CreateNewOnMetadataUpdate makes hot reload replace the type with a new one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Declaraciones_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Declaraciones_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Async without await, hence the 1998 suppression. The task returned is already complete,
        /// with all four literals written.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // This verbatim string doubles its quotes (""Sin constancia"" renders as "Sin
            // constancia"). As a worked reading of the due dates in the text, a monthly return for
            // March falls due on 17 April, and an annual return for a 12-character RFC is due on
            // 31 March of the following year. The string breaks off after "Aún ", which the next
            // literal continues.
            WriteLiteral(@"<p>Un tablero por empresa y periodo que cruza lo que cada empresa debe presentar (según su constancia) con lo que el portal del SAT muestra como presentado y pagado. Hay tres familias: Mensuales, DIOT y Anual; cambias entre ellas con las pestañas de arriba, y cada una conserva el año y las empresas que elegiste.</p>

<h3 class=""h6"">Cómo funciona</h3>
<ul>
    <li><strong>Qué debe presentar:</strong> sale de las obligaciones de la constancia de situación fiscal. Sin constancia leída, la celda dice ""Sin constancia"" porque no se sabe qué aplica. Si la obligación no existe o empieza después del periodo, dice ""No aplica"".</li>
    <li><strong>Vencimientos que usa Control Agent:</strong> mensual, día 17 del mes siguiente; DIOT, último día del mes siguiente (solo desde julio de 2025; antes es ""No aplica""); anual, 31 de marzo para personas morales (RFC de 12 caracteres) y 30 de abril para personas físicas, del año siguiente. No se recorren cuando caen en día inhábil.</li>
    <li><strong>Estados:</strong> ""Aún ");
            // A regular string that carries on mid-phrase from the previous call, so the word
            // "Aún" and "no vence" must stay joined in this order. It uses \" for quotes where the
            // verbatim neighbours use doubled quotes. It ends partway through "de", which the next
            // literal completes as "del 1 al 7".
            WriteLiteral("no vence\" (sin declaración y todavía en plazo); \"Sin revisar\" (vencido y sin consulta, o con una consulta hecha antes del vencimiento, que no sirve); \"Falló: ...\" (la última consulta tuvo error); \"Falta declarar\" (hubo una consulta exitosa después del vencimiento y el SAT no tiene declaración); \"Falta pago $...\" ; \"En orden\"; \"Excluida\" (decisión de una persona de no evaluar esa obligación; si ya hay declaración presentada, se evalúa normal).</li>\r\n    <li><strong>Pago:</strong> manda solo la declaración más reciente del periodo (por fecha de presentación); las anteriores quedan como historial. Cuenta como pagada si el portal la muestra pagada o si subiste el comprobante. Si no hay importe a cargo, no hay pago que exigir. La DIOT no tiene importe ni pago. Un pago pendiente antes del vencimiento se muestra como \"Aún no vence\".</li>\r\n    <li><strong>Revisión automática:</strong> las mensuales y la DIOT, los días 22 a 28 de cada mes, revisan el mes anterior de las empresas que aún no están en orden; la anual, de");
            // Verbatim again: it finishes "del", and its line breaks come from the source file's
            // line endings. It stops partway through "se compl", which is finished by the
            // following call.
            WriteLiteral(@"l 1 al 7 de abril y mayo. A la hora configurada (por omisión 7:00, hora de México). Las empresas van una tras otra con pausa y se detiene si el portal falla en la entrada con 2 empresas seguidas.</li>
    <li><strong>""sin PDF""</strong> quiere decir que el SAT no generó alguno de los PDF de esa declaración; puedes subirlo en Subir documentos.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Revisar año</strong> (por empresa) consulta en un solo inicio de sesión los periodos ya vencidos del año elegido; en Anual, ""Revisar años"" cubre hasta 5 ejercicios hacia atrás. El portal solo ofrece desde 2022.</li>
    <li><strong>Bajar todas</strong> pide solo el último periodo vencido (o el último ejercicio vencido en Anual), únicamente de las empresas que tienen esa obligación en su constancia y no están excluidas; las que omite te las informa en el aviso. Incluye las que ya están en orden.</li>
    <li>Una declaración ya guardada no se vuelve a bajar: solo se actualiza su pago y se compl");
            // Completes "compl" plus "etan" and closes the final list. WriteLiteral does not
            // encode any of the four strings, so the tags across all of them must stay balanced as
            // a whole.
            WriteLiteral("etan los PDF que faltaban.</li>\r\n    <li>Cada celda abre el detalle del periodo.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo e.firma, solo consulta y pocos accesos al día: no repitas \"Bajar todas\" sin necesidad.</li>\r\n    <li>\"Falta declarar\" depende de que la consulta haya sido exitosa y posterior al vencimiento; si dudas, revisa de nuevo.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These RazorInject properties are filled in when the view activator creates the page, and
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
