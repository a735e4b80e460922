#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line (1,2)-(1,87) "/Pages/Shared/Ayuda/_Validaciones_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #line (2,2)-(2,81) "/Pages/Shared/Ayuda/_Validaciones_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Validaciones_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Validaciones_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"<p>Revisa los CFDI de la empresa contra reglas fiscales que suelen traer errores o que posiblemente no serán deducibles, y muestra cada caso para que lo revises tú.</p>

<h3 class=""h6"">Cómo funciona</h3>
<ul>
    <li><strong>Tarjetas:</strong> cada validación muestra cuántos hallazgos sin revisar tiene en el mes elegido (Periodo) y en todo el ejercicio. Las tarjetas se separan por Emitidas y Recibidas.</li>
    <li><strong>Periodo:</strong> los CFDI de pago y de nómina cuentan en el mes de su fecha de pago; los de ingreso y egreso, en el mes de emisión. Los traslados no se revisan.</li>
    <li><strong>Sin constancia:</strong> algunas validaciones dependen de los regímenes fiscales de la constancia de la empresa. Si no hay constancia con regímenes leídos, la tarjeta lo dice y no muestra cifras.</li>
    <li><strong>Importes:</strong> se muestran en pesos con el tipo de cambio del propio CFDI.</li>
</ul>

<h3 class=""h6"">RESICO y retención de ISR</h3>
<ul>
    <li><strong>RESICO sin retención de ISR");
            WriteLiteral(@" (1.25%), emitidas:</strong> una persona física en RESICO que factura a una persona moral debe retenerle 1.25% de ISR; si el CFDI no trae la retención, aparece aquí.</li>
    <li><strong>RESICO sin retención de ISR (1.25%), recibidas:</strong> una persona física en RESICO te factura sin retención de ISR; como persona moral debiste retener el 1.25%.</li>
</ul>
<p class=""small text-muted"">Las personas del sector primario exentas pueden no llevar retención (RMF): marca el hallazgo como revisado con un comentario.</p>

<h3 class=""h6"">Nóminas emitidas</h3>
<ul>
    <li><strong>Periodo y Ejercicio:</strong> cada alerta muestra cuántos recibos (o empleados) la tienen en el mes elegido y en todo el año. Cada mes se revisa con su UMA, salario mínimo y subsidio.</li>
    <li><strong>Ejercicio</strong> lista los recibos de todo el año agrupados por mes, para que ubiques rápido el periodo con error. Cada mes muestra el estado de su pendiente en el Despacho.</li>
    <li>La revisión es por alerta y por mes, desde");
            WriteLiteral(@" el Despacho. El Excel trae el año completo con la columna Mes.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Revisar</strong> marca el hallazgo como revisado y puedes dejar un comentario (por ejemplo, ""corregido con la nota de crédito""). Queda guardado con tu usuario y la hora.</li>
    <li><strong>Reabrir</strong> quita la marca de revisado para que vuelva a aparecer como pendiente.</li>
    <li><strong>Mostrar revisados</strong> cambia la lista para ver lo que ya marcaste.</li>
    <li><strong>Exportar a Excel</strong> genera el ejercicio completo, de todos los meses, con el lado, la validación y la revisión que elegiste.</li>
    <li>Los hallazgos sin revisar aparecen como pendientes en Despacho.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Un hallazgo es una señal para revisar, no una conclusión: confirma el caso con la documentación antes de corregir la contabilidad.</li>
    <li>Las validaciones se calculan al momento con los CFDI descargados; no ");
            WriteLiteral("se guardan copias de los resultados.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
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
