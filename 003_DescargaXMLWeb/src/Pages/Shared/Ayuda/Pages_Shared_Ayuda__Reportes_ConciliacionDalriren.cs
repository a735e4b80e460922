/*
 * Writes a static Spanish help fragment for the per-company load reconciliation report, explaining
 * the detected, downloaded, loaded and error counts, the percentage loaded, and where to retry
 * failed uploads. ExecuteAsync emits two verbatim literals in order, with no model or branching,
 * so the markup is the same on each render. The helper properties are injected by the framework
 * and not read.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    /// <summary>
    /// The Identifier maps this class to "/Pages/Shared/Ayuda/_Reportes_ConciliacionDalriren.cshtml".
    /// The path and the attribute change together.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_ConciliacionDalriren.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_ConciliacionDalriren : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Async without any await; warning 1998 is disabled for that reason, and the task
        /// completes synchronously.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Verbatim string: doubled quotes become single quotes and line breaks are emitted
            // literally. The formulas stated here (pending = detected + downloaded, errors =
            // download + upload errors) are explanatory text and are not computed in this class.
            WriteLiteral(@"<p>Cuenta cuántos CFDI de cada empresa están detectados, descargados, cargados en el ADD o con error. Sirve para saber si lo descargado ya llegó al ADD.</p>

<h3 class=""h6"">Cómo se calcula</h3>
<ul>
    <li><strong>No compara contra el contenido real del ADD.</strong> Cuenta el estado que Control Agent registró al descargar y subir cada CFDI. Un documento borrado o movido dentro del ADD no se refleja aquí.</li>
    <li><strong>Pendientes</strong> = CFDI ""Detectados"" (el SAT los reportó pero falta su XML) más ""Descargados"" (con XML pero sin subir). <strong>Con error</strong> = errores al descargar más errores al subir al ADD.</li>
    <li><strong>% cargado</strong> = cargados entre todos los CFDI del filtro. Por omisión el filtro solo incluye vigentes; si eliges ""Vigentes y cancelados"", los cancelados también cuentan en el total.</li>
    <li><strong>Aquí el periodo es la fecha de emisión</strong> de todos los CFDI, incluso pagos y nóminas (en otros reportes se usa la fecha de pago), y los traslados sí ");
            // Starts with "se cuentan." to finish the sentence ended at "los traslados sí " in the
            // previous call, so the trailing space there is what separates the words.
            WriteLiteral(@"se cuentan.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li>Con más de una empresa, la tabla por empresa te deja ver cuál tiene más pendientes o errores.</li>
    <li><strong>Errores de carga:</strong> debajo de cada empresa se listan los CFDI que fallaron al subir, con el número de intentos y el último error. Desde ahí abres su detalle, PDF o XML.</li>
    <li><strong>Excel:</strong> trae el resumen y el detalle de todos los CFDI del filtro; el PDF solo el resumen.</li>
    <li>Para reintentar la subida usa el Historial: el botón Reintentar de cada fila, o ""Subir al ADD todos los pendientes o con error"".</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>La lista de errores solo incluye los errores al subir al ADD. Los errores al descargar se cuentan en las tarjetas, pero se revisan en el Historial filtrando por ese estado.</li>
    <li>Un CFDI ""Detectado"" no es un problema de carga: solo está esperando que se descargue su XML.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the Razor view activator via the private setter; unused in ExecuteAsync.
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
