namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_Nomina.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_Nomina : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>\r\n    Desglosa la nómina que tu empresa emitió como patrón, según el\r\n    complemento de nómina 1.2: por empleado o por concepto. Cada recibo\r\n    cuenta en el periodo de su fecha de pago.\r\n</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Qué recibos entran:</strong> los CFDI de nómina (tipo N) que\r\n        tu empresa emitió y que están vigentes, con fecha de pago dentro del\r\n        periodo. Las nóminas recibidas no entran.</li>\r\n    <li><strong>Empleado:</strong> se agrupa por el RFC del receptor. El\r\n        nombre es el que aparece más en sus recibos.</li>\r\n    <li><strong>Neto:</strong> percepciones (gravadas más exentas) más otros\r\n        pagos, menos deducciones.</li>\r\n    <li><strong>ISR, IMSS y otras deducciones:</strong> se separan por el\r\n        tipo de deducción del SAT (002 ISR, 001 seguridad social; el resto\r\n        son otras deducciones).</li>\r\n    <li><strong>Subsidio causado:</strong> lo que marcan los otros pagos\r\n        del recibo.</li>\r\n    <li><strong>Por concepto:</strong> una fila por tipo del SAT dentro de\r\n        percepciones, deducciones y otros pagos. El concepto es el texto que\r\n        más aparece para ese tipo en el periodo.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li>Elige el tipo de nómina: todas, ordinaria o extraordinaria.</li>\r\n    <li>Toca el nombre de un empleado para ver sus conceptos. Quita el\r\n        filtro de empleado para volver al total.</li>\r\n    <li>El Excel trae las hojas Por empleado, Por concepto y Detalle (una\r\n        fila por recibo y concepto).</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>El reporte lee los XML al generarlo. Si un recibo no se puede leer\r\n        (archivo que falta, XML dañado o sin complemento de nómina), no entra\r\n        en los totales y el aviso lo cuenta.</li>\r\n    <li>Un reporte de nómina no sustituye el cálculo de retenciones ni las\r\n        declaraciones; para eso revisa con tu contador.</li>\r\n</ul>\r\n");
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
