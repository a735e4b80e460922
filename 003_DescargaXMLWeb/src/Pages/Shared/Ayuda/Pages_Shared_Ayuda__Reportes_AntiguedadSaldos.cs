/*
 * Emits a static Spanish help fragment for the receivables and payables aging report, covering
 * which invoices are counted, how the balance at the cutoff date is derived, the age buckets, and
 * the report's filters and exports. ExecuteAsync writes three raw literals in sequence and uses no
 * model or input, so the output never varies. The injected helper properties are populated by the
 * view activator and left unused here.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    /// <summary>
    /// The Identifier must equal this partial's view path for the view to be resolved to this
    /// class.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_AntiguedadSaldos.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_AntiguedadSaldos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// No await inside, hence the suppressed 1998 warning; the method finishes synchronously.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Raw HTML, not encoded. This literal stops inside the bucket list at "31-" and the
            // next one starts with "60", so together they read "31-60"; inserting whitespace
            // between the calls would split the range. The age buckets described (0-30, 31-60,
            // 61-90, over 90 days, measured from issue date) are prose only and are not enforced
            // by this code.
            WriteLiteral("<p>Cuánto te deben tus clientes (o cuánto debes a tus proveedores) a una fecha de corte, agrupado por RFC y moneda, y qué tan viejo es cada saldo.</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Qué facturas:</strong> todas las facturas de ingreso vigentes con fecha de emisión hasta el corte, sin importar cuándo se emitieron; no hay filtro de periodo. Clientes usa tus facturas emitidas; Proveedores, las que recibiste.</li>\r\n    <li><strong>Saldo:</strong> total de la factura menos los pagos y notas de crédito con fecha igual o anterior al corte. Es el mismo cálculo del Estado de cuenta, así que con la misma fecha los saldos coinciden.</li>\r\n    <li><strong>Facturas pagadas de origen:</strong> una factura PUE (o sin método) con forma de pago distinta de 99 se da por pagada y no deja saldo. Las PPD y las PUE con forma 99 sí.</li>\r\n    <li><strong>Antigüedad:</strong> los días van de la fecha de emisión de la factura al corte, no de su vencimiento (no se usan días de crédito). Rangos: 0-30, 31-");
            // Ends mid-word at "dej", completed by "a" in the following call; keep the boundary
            // exact when editing.
            WriteLiteral("60, 61-90 y más de 90 días.</li>\r\n    <li>Los rangos suman solo saldos a cargo. Un saldo a favor (por ejemplo, un pago de más) entra en el Saldo pero no en los rangos, así que los rangos pueden no sumar el Saldo.</li>\r\n    <li>Notas de crédito: restan las de tipo de relación 01, 03 y 07, repartidas en proporción si ligan varias facturas. Pagos o notas en otra moneda se tratan igual que en el Estado de cuenta.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Cliente o proveedor:</strong> escribe 3 letras del nombre o del RFC, elige una coincidencia (o escribe el RFC completo) y pulsa Filtrar o Enter. El reporte se actualiza al filtrar, no mientras escribes.</li>\r\n    <li>Pulsa un RFC del resumen para ver sus facturas una por una, con sus pagos y notas. En el detalle también salen los pagos y notas cuya factura no está en el sistema.</li>\r\n    <li><strong>Solo con saldo</strong> viene activo; quítalo para incluir los saldados. <strong>Considerar notas de crédito</strong> apagado dej");
            // Final literal; it closes the last list started in this fragment.
            WriteLiteral("a las notas sin restar.</li>\r\n    <li>Cambia la fecha de corte para ver cómo estaba la cartera en otra fecha. Exporta el resumen o el detalle de un RFC a PDF o Excel.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo ve lo que Control Agent ha descargado. Si faltan facturas, pagos o notas de periodos anteriores, el saldo puede estar incompleto.</li>\r\n    <li>El \"Saldo insoluto SAT\" del detalle es el que declaró el último complemento de pago; sirve para comparar contra el saldo calculado.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected through the private setters by the framework; none is used by this page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public  global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public  global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public  global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public  global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public  global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
