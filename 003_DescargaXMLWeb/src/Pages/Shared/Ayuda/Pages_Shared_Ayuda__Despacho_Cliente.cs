/*
 * Outputs fixed Spanish help markup for the single-client task page. The markup describes the
 * per-source review strip, the recalculate button, obligations excluded from evaluation, and how
 * recurring manual tasks are scheduled. ExecuteAsync writes three literal chunks in sequence, and
 * together they form one HTML fragment. Nothing is read from the model, the request or the
 * injected helpers, so the fragment never varies.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line hidden
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,12)-(1,77) "/Pages/Shared/Ayuda/_Despacho_Cliente.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier value "/Pages/Shared/Ayuda/_Despacho_Cliente.cshtml" is what view lookup
    /// matches to reach this class; the hot-reload attribute asks for a new type on change rather
    /// than an in-place edit.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Despacho_Cliente.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Despacho_Cliente : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The three writes split the fragment mid-sentence. This one ends with "anual" and the
            // next begins with " (día del mes", so the leading space and the call order both
            // matter for the rendered text. The intervals quoted, such as the 20-second reload and
            // the 12-month default window, are descriptive text only.
            WriteLiteral("<p>Aquí está todo lo pendiente de un solo cliente: qué revisó Control Agent y cuándo, la lista de pendientes con su historial, y los pendientes que se repiten cada periodo. Funciona igual que Despacho, pero limitado a esta empresa.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>La franja de revisiones</strong> muestra, por cada fuente (declaraciones, opiniones, documentos y e.firma, contabilización, errores técnicos, cancelaciones, contabilidad electrónica, visor SAT, anticipos, EFOS, facilidades fiscales, buzón, INFONAVIT), cuándo se revisó por última vez. Si una dice «Falló hace…», esa fuente no pudo revisarse y se conservan los pendientes que ya tenía; el motivo aparece debajo. «Sin evaluar» es que esa fuente aún no se ha revisado nunca.</li>\r\n    <li><strong>«Recalcular este cliente»</strong> vuelve a revisar todas las fuentes de esta empresa en segundo plano, incluida la contabilización (que lee la contabilidad de CONTPAQi y por eso no se revisa en cada cambio). Mientras corre el botón d" +
                    "ice «Actualizando…» y la página se recarga sola cada 20 segundos.</li>\r\n    <li><strong>«Obligaciones que no se evalúan»:</strong> lo marcado en la ficha de la empresa para este año (por ejemplo, por una facilidad fiscal). Eso no genera pendientes de esa obligación; «Revisar» abre la pantalla donde se cambia.</li>\r\n    <li><strong>Mis pendientes / Todos los visibles</strong> y los filtros de periodo, pospuestos y resueltos funcionan igual que en Despacho: por omisión ves los últimos 12 meses más los de severidad alta de cualquier periodo, y los pospuestos no cuentan hasta que llega su fecha.</li>\r\n    <li><strong>Sin pestaña Resumen ni Horas:</strong> aquí solo hay Lista, Columnas y Calendario; el reporte de horas está en Despacho.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Recurrentes</h3>\r\n<ul>\r\n    <li>Un recurrente es un pendiente manual que se repite (nómina, conciliación bancaria, cierres…). Elige frecuencia: semanal (día de la semana), quincenal (días 15 y último de cada mes), mensual, bimestral, trimestral o anual");
            // Holds the recurring-task rules as prose. They include the 0 to 60 days of lead time,
            // the 6:00 daily run, and the text's own example that a day-31 item in April falls due
            // on the 30th. This chunk stops after "visible para ti; ", and the sentence finishes
            // in the following write.
            WriteLiteral(" (día del mes, y mes de arranque en las tres últimas).</li>\r\n    <li><strong>No se crean todos de golpe:</strong> cada periodo se crea cuando su vencimiento cae dentro de los «días de anticipación» que elijas (de 0 a 60) a partir de hoy. Un trabajo diario (por omisión a las 6:00, hora de México) crea los que ya tocan, y también se crean al guardar o activar el recurrente. No rellena periodos que ya vencieron.</li>\r\n    <li>Si el día no existe en el mes (por ejemplo, 31 en abril), el vencimiento se recorre al último día de ese mes. Los fines de semana no se recorren.</li>\r\n    <li>Cada periodo nace como pendiente manual normal, a cargo del responsable de la empresa. Puedes comentarlo, posponerlo, resolverlo y registrar horas como cualquier otro.</li>\r\n    <li><strong>Cambiar, desactivar o borrar un recurrente solo afecta a los periodos que se creen después.</strong> Los que ya se crearon se conservan.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo entras si la empresa es visible para ti; ");
            // Finishes the access sentence and closes the last list; removing or reordering this
            // call leaves an unclosed ul in the output.
            WriteLiteral("con una empresa ajena, la página no existe.</li>\r\n    <li>Las acciones sobre un pendiente (resolver, posponer, reasignar, horas, editar un manual) son las mismas que en Despacho y quedan en la bitácora.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Injected by the Razor activator after construction, so it starts as default! with a
        /// private setter; tag helpers would use it, but this body does not.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// URL helper from dependency injection; no links are built here.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// View-component helper, not called by the literal output.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// JSON helper; with no script emitted, it is never used.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// HTML helper typed to object to match the page's untyped model; unused by ExecuteAsync.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
