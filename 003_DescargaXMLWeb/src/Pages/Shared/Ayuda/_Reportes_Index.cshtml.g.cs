namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>\r\n    Punto de partida de los reportes. Estas son las diferencias que no se\r\n    ven en la lista y las reglas que comparten.\r\n</p>\r\n\r\n<h3 class=\"h6\">Cómo elegir</h3>\r\n<ul>\r\n    <li><strong>IVA trasladado/acreditable</strong> es la vista rápida del IVA\r\n        en flujo de efectivo, sin decisiones por CFDI. <strong>Determinación\r\n        de IVA</strong> es el papel de trabajo del mes: tú decides qué entra y\r\n        cómo se acredita cada CFDI, aplica retenciones, factor y saldo a favor,\r\n        se cierra por mes y de ahí sale la DIOT.</li>\r\n    <li><strong>Ingresos vs egresos</strong> mide lo facturado (con IVA).\r\n        <strong>Ingresos declarados vs XML</strong> compara lo facturado sin\r\n        IVA contra lo que declaraste en el ISR.</li>\r\n    <li><strong>Estado de cuenta por factura</strong> lista las facturas de un\r\n        periodo con su saldo. <strong>Antigüedad de saldos</strong> resume el\r\n        saldo por cliente o proveedor a una fecha y lo reparte por edad.\r\n        <strong>Estado de cuenta de anticipos</strong> sigue la cadena de cada\r\n        anticipo hasta su aplicación.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Reglas que comparten los reportes</h3>\r\n<ul>\r\n    <li>Los complementos de pago y las nóminas cuentan en el mes de su fecha\r\n        de pago; facturas y notas, en el de su emisión.</li>\r\n    <li>Los CFDI de traslado (T) no cuentan en los reportes.</li>\r\n    <li>Los importes en moneda extranjera se convierten con el tipo de\r\n        cambio del propio CFDI; si falta, no se suman y se avisa.</li>\r\n    <li>En el IVA en flujo solo entran las facturas y notas PUE y los\r\n        complementos de pago; las PPD entran con su pago.</li>\r\n    <li>Cada empresa solo muestra lo que tienes asignado. Si no eliges\r\n        empresa, se abre la que tienes como predeterminada.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Los reportes usan los CFDI que Control Agent ya descargó. Si falta\r\n        un periodo por descargar, las cifras quedan incompletas.</li>\r\n</ul>\r\n");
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
