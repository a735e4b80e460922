#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line (1,2)-(1,87) "/Pages/Shared/Ayuda/_Respaldos_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #line (2,2)-(2,81) "/Pages/Shared/Ayuda/_Respaldos_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Respaldos_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Respaldos_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>Saca copias de la base de datos y del almacén de documentos (PDF y XML) de C" +
"ontrol Agent, y guarda la llave maestra de este servidor. Solo los administrador" +
"es entran aquí.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Gene" +
"rar respaldo:</strong> la base queda como un archivo .bak de SQL Server; con la" +
" casilla marcada, el almacén queda como un ZIP. Se guardan en la carpeta de resp" +
"aldos del servidor.</li>\r\n    <li><strong>Un respaldo a la vez:</strong> mientra" +
"s uno está en curso, el botón se deshabilita y la página se actualiza sola.</li>" +
"\r\n    <li><strong>Descargar:</strong> cada respaldo terminado se puede bajar desde" +
" la lista.</li>\r\n    <li><strong>Retención:</strong> se conservan los 3 respaldos" +
" más recientes; los anteriores se borran solos.</li>\r\n    <li><strong>Llave maest" +
"ra:</strong> para verla vuelve a escribir tu contraseña. Guárdala fuera de este " +
"servidor.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Sin l" +
"a llave maestra, el respaldo de la base no abre las e.firmas de tus empresas.</" +
"li>\r\n    <li>Los respaldos no salen del servidor: copia el .bak y el ZIP a otro " +
"equipo si los necesitas fuera de aquí.</li>\r\n</ul>\r\n");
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
