#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line (1,2)-(1,87) "/Pages/Shared/Ayuda/_VisorSat_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #line (2,2)-(2,81) "/Pages/Shared/Ayuda/_VisorSat_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_VisorSat_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__VisorSat_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"<p>Guarda las cifras de facturas y nómina tal como las resume el visor del propio SAT. Sirve para compararlas contra lo que Control Agent descargó y para ver cuánto ISR de nómina falta enterar.</p>

<h3 class=""h6"">Cómo funciona</h3>
<ul>
    <li><strong>Son las cifras del SAT, no las tuyas.</strong> No salen de los XML descargados, así que pueden diferir del Historial y de los reportes; esa diferencia es justo lo que sirve para conciliar. ""Datos del SAT al"" es la fecha de corte que el visor reporta.</li>
    <li><strong>Solo la última consulta:</strong> cada consulta reemplaza las cifras de esa empresa y ejercicio. Cubre el ejercicio actual y el anterior. Si una parte falla (por ejemplo, la nómina), no borra lo que ya había de esa parte y aparece un aviso amarillo.</li>
    <li><strong>Facturas:</strong> por mes y tipo (Ingreso, Egreso y Pago, si el SAT los ofrece), para emitidas y recibidas, con vigentes, canceladas, subtotal, total, IVA trasladado, IVA retenido e ISR retenido. ""Desglose"" abre el detal");
            WriteLiteral(@"le por régimen, método y forma de pago, uso del CFDI y bases de IVA.</li>
    <li><strong>Nómina:</strong> solo existe si la empresa tiene el rol de patrón en el SAT; si no, dice ""No aplica"". Compara el ISR retenido contra el enterado (salarios más asimilados). Si la diferencia pasa de $1 y ya venció el plazo (día 17 del mes siguiente; si cae en fin de semana, pasa al lunes), se pone en rojo y genera un pendiente; antes del plazo dice ""Por enterar (vence ...)"".</li>
    <li><strong>Automática:</strong> una vez por semana, al día y hora configurados, consulta a las empresas activas con e.firma que no tengan una consulta exitosa y sin avisos en los últimos 6 días. Una empresa tras otra, con pausa, y se detiene si el portal falla en la entrada con 2 empresas seguidas.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Consultar ahora</strong> (empresa elegida) y <strong>Consultar todas</strong> (las que tienes asignadas, en un solo trabajo secuencial) piden la consulta en el momento.");
            WriteLiteral(@"</li>
    <li><strong>Exportar Excel</strong> baja las cifras del ejercicio elegido; en Nómina también hay un PDF del detalle mensual que entrega el SAT.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Solo e.firma, solo consulta y un inicio de sesión por empresa; con muchos accesos el SAT se pone lento.</li>
    <li>Como solo se guarda la última consulta, no hay historial de cómo cambiaron las cifras entre consultas.</li>
</ul>
");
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
