/*
 * Produces a fixed Spanish explanation for the catalog of tax-relief rules. The text says that
 * rules are kept per fiscal year and person type, that a cap must be greater than zero or empty
 * for no cap, and that income above the cap reactivates an obligation from the month it is
 * exceeded or the next. It also covers adding a year by copying rules, deactivating rules instead
 * of deleting them, and how exclusions carry over. ExecuteAsync writes three verbatim literal
 * pieces in sequence and uses no model or service.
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
    /// The identifier holds the partial's path, so rendering _Configuracion_ReglasFacilidad.cshtml
    /// by name resolves to this class.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Configuracion_ReglasFacilidad.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Configuracion_ReglasFacilidad : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// No await appears in the method, so it runs to completion synchronously before returning.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// Example from the text: a 12-character RFC counts as a legal entity, so a rule for that person
// type is offered only to such companies. The piece ends in the middle of a <strong> tag, which
// the next call completes.
WriteLiteral(@"<p>Es el catálogo de reglas de la RMF que permiten marcar, por empresa, obligaciones que Control Agent no evalúa (declaraciones mensuales, DIOT, declaración anual y contabilidad electrónica), cada una con su tope de ingresos. Solo los administradores entran aquí.</p>

<h3 class=""h6"">Cómo funciona</h3>
<ul>
    <li><strong>Las reglas son por ejercicio y tipo de persona.</strong> Cada versión de Control Agent agrega las que falten de 2025 y 2026, pero nunca modifica una que ya editaste. Una regla solo se ofrece a empresas de su tipo de persona (un RFC de 12 caracteres es persona moral).</li>
    <li><strong>Tope:</strong> en pesos y mayor que cero; vacío significa que la regla no tiene tope. Se miden ingresos cobrados, sin impuestos y en MXN: facturas de ingreso y egreso de contado (PUE) por su emisión y complementos de pago por su fecha de pago. Las PPD cuentan solo por sus pagos, las notas de crédito restan, y no cuentan traslados, nóminas ni cancelados.</li>
    <li><strong>Ingresos que se miden:</stro");
// Begins by finishing the split tag name, which is why the pieces cannot be reordered or written
// separately. The month rule it describes only moves a month earlier: if the cap is passed in
// month M, re-evaluation starts at M or M+1.
WriteLiteral(@"ng> el ejercicio anterior (si superó el tope, la regla no aplica desde enero), el actual acumulado, o ambos. Si Control Agent no tiene CFDI del ejercicio anterior, no puede hacer esa comparación.</li>
    <li><strong>Al rebasar en el año:</strong> si el acumulado pasa el tope en el mes M, la obligación se vuelve a evaluar desde ese mismo mes o desde el siguiente, según elijas. Esa reactivación solo adelanta el mes, nunca lo atrasa, y queda pendiente de que alguien confirme que ya la vio.</li>
    <li><strong>Obligaciones que permite excluir:</strong> marca al menos una por regla.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Corregir topes o nombres</strong> sin esperar una versión nueva, y cambiar de ejercicio con el selector de arriba.</li>
    <li><strong>Agregar ejercicio</strong> copia todas las reglas del último ejercicio al siguiente, con el nombre actualizado a la nueva RMF. Revisa después los topes y los números de regla contra la RMF de ese año.</li>
    <li><stro");
// Ends the output, including the note that an exclusion can be copied to the next year only if the
// rule exists, is active, covers the obligation, and last year's income is within the cap.
WriteLiteral(@"ng>Desactivar</strong> una regla (casilla ""Activa"") deja de ofrecerla al marcar exclusiones. Las reglas no se borran.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Esta página es solo el catálogo; la exclusión de cada empresa se marca en la página de obligaciones de esa empresa.</li>
    <li>Una exclusión ya guardada puede seguir guardándose con su regla aunque después la desactives; una nueva ya no.</li>
    <li>Al copiar las exclusiones de una empresa de un ejercicio al siguiente, la regla se conserva solo si existe en el nuevo ejercicio, está activa, cubre la obligación y los ingresos del año anterior no pasan el tope. Si no, se avisa y esa exclusión no se copia.</li>
    <li>Los topes y el texto de las reglas son un apoyo; confírmalos con la RMF vigente antes de dejar de evaluar una obligación.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each RazorInject property is populated from the service container before ExecuteAsync.
        /// This view references none of them.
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
