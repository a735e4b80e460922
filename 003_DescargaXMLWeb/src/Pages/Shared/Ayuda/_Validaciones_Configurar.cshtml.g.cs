#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line (1,2)-(1,87) "/Pages/Shared/Ayuda/_Validaciones_Configurar.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #line (2,2)-(2,81) "/Pages/Shared/Ayuda/_Validaciones_Configurar.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Validaciones_Configurar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Validaciones_Configurar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>Decide qué validaciones de CFDI corren para esta empresa. Solo los administ" +
"radores pueden cambiarlas.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n   " +
" <li><strong>Encendida:</strong> la validación se evalúa y sus hallazgos aparecen" +
" en Validaciones y en Despacho.</li>\r\n    <li><strong>Apagada:</strong> la valida" +
"ción deja de evaluarse para esta empresa; sus hallazgos ya no se muestran.</li>\r" +
"\n    <li><strong>Lado:</strong> cada validación indica si revisa CFDI emitidos, rec" +
"ibidos o ambos.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <l" +
"i>Al guardar, los pendientes de validaciones de la empresa se recalculan de inmed" +
"iato.</li>\r\n    <li>Apagar una validación no borra las revisiones que ya hiciste" +
"; si la vuelves a encender, siguen guardadas.</li>\r\n</ul>\r\n");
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
