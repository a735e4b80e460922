/*
 * Renders the help text for marking which tax obligations a company does not have to file in a
 * given year. The text covers the four obligations, how rules are picked from the yearly
 * catalogue, the month from which an obligation is evaluated again, the income caps that
 * reactivate an obligation automatically, and who may change these settings. ExecuteAsync writes
 * four unencoded HTML literals in a fixed order and uses no model, so every request yields the
 * same output.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;

    /// <summary>
    /// The identifier must equal the path used to resolve this help view. The metadata-update
    /// attribute makes a runtime update produce a new type.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_Obligaciones.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_Obligaciones : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Nothing is awaited, so this finishes synchronously. WriteLiteral emits each string raw,
        /// so the text must remain well-formed HTML, including its em and strong tags.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // This chunk breaks inside "moral o física", and the next call supplies "ísica". The
            // calls must run back to back, in this order.
            WriteLiteral("<p>Aquí marcas las obligaciones que este contribuyente no tiene que presentar en un ejercicio (por una facilidad fiscal), para que Control Agent no genere pendientes por ellas. Se decide por empresa y por año.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Alta de una empresa:</strong> al crearla, «Continuar a la primera descarga» te lleva a elegir qué documentos del SAT y del IMSS se bajan por primera vez. Desde ahí, «Omitir» o «Programar descarga» llevan a pedir las facturas del ejercicio actual y del anterior, con las fechas ya puestas. Nada se pide al SAT hasta que pulses «Solicitar descarga».</li>\r\n    <li><strong>Cuatro obligaciones:</strong> declaraciones mensuales, DIOT, declaración anual y contabilidad electrónica. Al marcar o quitar una, Control Agent vuelve a revisar los pendientes afectados de esa empresa poco después.</li>\r\n    <li><strong>La regla</strong> sale del catálogo de facilidades cargado para ese ejercicio y solo ofrece las que corresponden al tipo de persona (moral o f");
            // The text states that the legal person type is inferred from RFC length. It also says
            // an empty "Se evalúa desde" month leaves the whole year unevaluated, while choosing a
            // month reactivates the obligation from that month onward. As an example, choosing
            // July leaves January through June unevaluated.
            WriteLiteral("ísica, según el largo del RFC) y que cubren esa obligación. Con «Otra» no hay regla: es obligatorio escribir el motivo en la nota. Si el ejercicio no tiene catálogo cargado, solo puedes usar «Otra».</li>\r\n    <li><strong>«Se evalúa desde»:</strong> vacío significa que todo el ejercicio queda sin evaluar. Si eliges un mes, la obligación se vuelve a evaluar desde ese mes y los anteriores siguen sin evaluarse. La declaración anual y el cierre de contabilidad electrónica solo se excluyen si no hay mes de reactivación.</li>\r\n    <li><strong>Topes de ingresos:</strong> algunas reglas dejan de aplicar si los ingresos pasan de un tope. Control Agent lo vigila con los CFDI emitidos que tiene y, si se rebasa, <em>reactiva sola</em> la obligación (desde enero si el tope se rebasó el año anterior; si fue en el año, desde el mes en que se rebasó o el siguiente, según la regla), la marca «Reactivada por tope» y abre un pendiente de severidad alta. Esa revisión corre junto con la de pendientes.</li>\r\n    <li><strong>Cómo se");
            // The text defines the income measure: pre-VAT peso amounts of issued CFDI, with
            // deferred-payment invoices counted only through their payments and credit notes
            // subtracted. Nothing here computes it.
            WriteLiteral(" miden los ingresos:</strong> importes sin IVA, en pesos, de los CFDI emitidos: ingresos que no son de pago diferido (PPD) por su fecha de emisión y los pagos recibidos por su fecha de pago (los de pago diferido cuentan solo con sus pagos); las notas de crédito restan. No cuentan cancelados, traslados, nómina ni CFDI sin XML. Los que no tienen tipo de cambio o importe del pago no se suman y el recuadro te dice cuántos.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Enterado:</strong> aparece cuando una obligación se reactivó por tope. Registra que ya lo viste y el pendiente se cierra en la siguiente revisión; la obligación sigue evaluándose.</li>\r\n    <li><strong>Volver a evaluar</strong> quita la marca de esa obligación en ese ejercicio.</li>\r\n    <li><strong>Copiar del ejercicio anterior</strong> repite lo marcado el año pasado, pero solo donde la regla existe y sigue activa en el catálogo nuevo y, si se mide con los ingresos del año anterior, no los rebasaron; lo demás se omi");
            // The opening "te" completes "se omite" from the previous chunk. This final chunk also
            // closes the last list, so the markup is balanced only after every call has run.
            WriteLiteral("te y el mensaje te dice por qué. No pisa lo que ya marcaste.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li><strong>Quién puede cambiar:</strong> administradores y supervisores. Los contadores solo consultan. En todos los casos hace falta ver la empresa.</li>\r\n    <li>Cambiar la regla o el mes de reactivación borra la marca de «Reactivada por tope» y su «Enterado», porque la revisión de topes se vuelve a calcular.</li>\r\n    <li>La revisión de topes solo adelanta la reactivación; nunca la pasa a un mes posterior al que ya tiene.</li>\r\n    <li>Arriba ves lo que reconoce la constancia de situación fiscal de la empresa, como referencia.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// The view activator assigns these RazorInject properties before ExecuteAsync. The private
        /// setters keep them from being changed elsewhere.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
