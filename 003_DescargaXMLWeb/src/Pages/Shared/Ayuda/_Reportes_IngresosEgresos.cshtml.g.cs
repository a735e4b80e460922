namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_IngresosEgresos.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_IngresosEgresos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>\r\n    Totales facturados por mes, por empresa y tipo de comprobante. Mide lo\r\n    facturado, no lo cobrado ni lo pagado.\r\n</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Importe:</strong> el total del CFDI (con IVA), en pesos con\r\n        el tipo de cambio del propio CFDI. Si una factura o nota en moneda\r\n        extranjera no trae tipo de cambio, no se suma y aparece un aviso.</li>\r\n    <li><strong>Ingresos y egresos:</strong> ingresos es lo que tu\r\n        empresa emitió; egresos, lo que recibió. Las facturas PPD\r\n        cuentan completas en el mes de su emisión, aunque no se hayan cobrado.</li>\r\n    <li><strong>Fila \"I/E\":</strong> facturas y notas de crédito se agrupan\r\n        en una sola fila. Las notas van en su columna (\"emitidas\" y\r\n        \"recibidas\") y restan en los netos.</li>\r\n    <li><strong>Pagos:</strong> los complementos de pago cuentan en el mes de\r\n        su fecha de pago. \"Pagos recibidos\" son los que tu empresa emitió;\r\n        \"Pagos realizados\", los que recibió. No se suman a ingresos ni a\r\n        egresos, para no contar dos veces.</li>\r\n    <li><strong>Nómina:</strong> también por fecha de pago, y solo la que\r\n        tu empresa emitió. Percepciones incluye los otros pagos; el neto es\r\n        percepciones menos deducciones.</li>\r\n    <li>Los CFDI de traslado (T) no cuentan. Por omisión solo se incluyen\r\n        vigentes; puedes pedir cancelados con el filtro de estatus.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li>Filtra por tipo de comprobante, método de pago, forma de pago, uso\r\n        del CFDI, estatus y si están contabilizados. La contraparte (cliente o\r\n        proveedor) se busca en su caja: escribe 3 letras del nombre o del RFC,\r\n        elige una coincidencia y pulsa Filtrar.</li>\r\n    <li>El Excel suma una hoja con el detalle de cada CFDI; el PDF trae el\r\n        resumen.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>No es lo mismo que el IVA ni que los ingresos acumulables: incluye\r\n        IVA y cuenta lo facturado. Para comparar con tu declaración de ISR usa\r\n        \"Ingresos declarados vs XML\".</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
