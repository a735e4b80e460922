/*
 * Renders a fixed block of Spanish help HTML for the account-statement report. The text explains
 * which income invoices are listed, how each balance is reduced by payments and credit notes up to
 * the end date, and which filters and exports exist. ExecuteAsync writes four literal strings one
 * after another and uses no model data, so the markup is the same on every request. The injected
 * helpers are assigned at page activation, before ExecuteAsync runs.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda;

#pragma warning disable 1591

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Threading.Tasks;
using global::Microsoft.AspNetCore.Mvc;
using global::Microsoft.AspNetCore.Mvc.Rendering;
using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
using global::Microsoft.AspNetCore.Razor.Hosting;
#line hidden
[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_EstadoCuenta.cshtml")]
[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
internal sealed partial class Pages_Shared_Ayuda__Reportes_EstadoCuenta : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
{
    /// <summary>
    /// Filled through the RazorInject attribute at activation. The private setter keeps it fixed
    /// for the life of the page instance.
    /// </summary>
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
    /// <summary>
    /// Typed over dynamic because the page's model type is dynamic.
    /// </summary>
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    /// <summary>
    /// Has no await and no branches. The four WriteLiteral calls run back to back and together form
    /// one HTML fragment, so a split must never be moved or dropped on its own.
    /// </summary>
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
        // States that a PUE invoice, or one with no payment method, counts as paid with zero
        // balance unless its payment form is 99. The literal breaks after "importe ", and the next
        // call continues the same list item.
        WriteLiteral("<p>Las facturas de ingreso del periodo con su saldo a la fecha final, en la moneda de cada factura. \"Emitidas\" son las que le hiciste a tus clientes; \"Recibidas\", las que te hicieron tus proveedores.</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Qué facturas aparecen:</strong> las de ingreso vigentes cuya fecha de emisión cae en el periodo. Aquí no se usa la fecha de pago para elegir las facturas: lo que se mide es el saldo de cada una. Los pagos de este periodo a facturas de otros periodos salen abajo, en su propia sección.</li>\r\n    <li><strong>Saldo:</strong> total de la factura, menos los pagos y las notas de crédito con fecha igual o anterior a la fecha final.</li>\r\n    <li><strong>Facturas pagadas de origen:</strong> una factura PUE (o sin método de pago) con forma de pago distinta de 99 se da por pagada: saldo cero y sus complementos de pago no se listan. Las PPD y las PUE con forma de pago 99 (\"por definir\") sí llevan saldo.</li>\r\n    <li><strong>Pagos:</strong> se toma el importe ");
        // States that a credit note linked to several invoices is split in proportion to each
        // invoice total. For example, a note of 100 against invoices of 300 and 100 gives 75 and
        // 25. Relation types 01, 03 and 07 subtract, and 04 does not. The string stops before the
        // period that ends the sentence.
        WriteLiteral("pagado de cada complemento de pago, en la moneda de la factura. Un pago en moneda distinta a la de la factura se lista pero no se aplica (\"moneda distinta\").</li>\r\n    <li><strong>Notas de crédito:</strong> restan las relacionadas con tipo 01, 03 o 07 (no las de sustitución, 04). Una nota ligada a varias facturas se reparte en proporción al total de cada una. Si alguna de las facturas ligadas no está descargada, la nota no se aplica a ninguna y se avisa. Si la nota está en otra moneda se convierte con los tipos de cambio; sin ellos no se aplica.</li>\r\n    <li><strong>Pagos del periodo a facturas de otros periodos:</strong> cada complemento de pago cuya <em>fecha de pago</em> cae en el periodo y que se aplica a facturas emitidas fuera de él. Debajo de cada pago ves esas facturas con su parcialidad, el importe pagado y los saldos. Si el pago también cubre facturas del periodo, se avisa y esas siguen en la tabla de arriba. Una factura que no está descargada, que está cancelada o que es PUE se lista con esa marca");
        // Begins with the period that ends the previous sentence, then closes the ul and opens the
        // sections on actions and caveats. The note that the aging report shares this calculation
        // is literal text only.
        WriteLiteral(". Los importes van en la moneda de cada factura.</li>\r\n    <li>El saldo negativo es saldo a favor. Los totales van separados por moneda, nunca mezclados.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li>Abre \"movimientos\" en una factura para ver cada pago y nota con su saldo anterior y su saldo insoluto, y cuáles no se aplicaron y por qué.</li>\r\n    <li><strong>Solo con saldo</strong> oculta las facturas saldadas. <strong>Considerar notas de crédito</strong> apagado deja las notas como \"no considerada\": se ven pero no restan.</li>\r\n    <li>El filtro disponible es la contraparte: escribe 3 letras del nombre o del RFC, elige una coincidencia y pulsa Filtrar. Exporta a PDF (con los movimientos) o a Excel (hoja de movimientos aparte).</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo cuenta lo que Control Agent ha descargado: pagos o notas cuya factura no está en el sistema no restan a nada.</li>\r\n    <li>El mismo cálculo alimenta la Antigüedad de saldos; con la misma fecha");
        // Finishes the sentence cut after "fecha" and closes the final list. Without it the markup
        // would end inside an open ul.
        WriteLiteral(", los saldos coinciden.</li>\r\n</ul>\r\n");
    }
}
