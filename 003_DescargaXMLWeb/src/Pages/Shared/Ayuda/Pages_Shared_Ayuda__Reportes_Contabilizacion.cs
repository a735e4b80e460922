/*
 * Outputs a static Spanish help fragment for the accounting-posting report, which explains when a
 * CFDI counts as posted, the two states, which companies are excluded, how the period and taxes
 * are handled, and what the PDF and Excel exports contain. ExecuteAsync is the only behavior and
 * writes three raw literals in sequence, with no model or input. The injected helper properties
 * are set by the framework and not used.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    /// <summary>
    /// This path string is how the view engine finds the class, so it must match the partial's
    /// location exactly.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_Contabilizacion.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_Contabilizacion : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// No await in the body, so the 1998 warning is suppressed; the method returns a completed
        /// task.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Raw HTML written without encoding. The literal breaks inside "so" / "lo" ("solo"),
            // so the next call must follow with no gap. The rules described, such as one row per
            // CFDI and policy and excluding transfers, are text for the user and are not applied
            // here.
            WriteLiteral(@"<p>Cruza cada CFDI descargado con las pólizas de CONTPAQi Contabilidad que lo registran, para ver qué ya está contabilizado y qué falta.</p>

<h3 class=""h6"">Cómo se calcula</h3>
<ul>
    <li><strong>Cómo se decide que está contabilizado:</strong> el UUID del CFDI está asociado a una póliza, o a un movimiento de una póliza, en la contabilidad de la empresa. Si está en varias pólizas, el CFDI sale una vez por cada póliza.</li>
    <li><strong>Dos estados:</strong> ""Contabilizado"" y ""No contabilizado"". El porcentaje y las tarjetas salen solo de estos dos.</li>
    <li><strong>Empresas que no se incluyen:</strong> una empresa sin contabilidad legible (no tiene base contable ligada, se trabaja sin contabilidad, o no se pudo leer su contabilidad) no sale en el reporte; arriba del reporte se avisa cuál es y por qué.</li>
    <li><strong>Periodo:</strong> los pagos y las nóminas se ubican por su fecha de pago; los demás, por su fecha de emisión. Los traslados (T) no entran.</li>
    <li><strong>Por omisión so");
            // Continues the bold phrase opened in the previous literal and closes its strong tag,
            // so the tag pairing spans the two calls.
            WriteLiteral(@"lo ves vigentes.</strong> Cambia el estatus en los filtros para incluir cancelados.</li>
    <li><strong>La columna Estatus no es vigente o cancelado:</strong> muestra el estatus que le corresponde al documento en el ADD (Timbrado para emitidos, Recibido para recibidos, Cancelado si el SAT lo canceló).</li>
    <li><strong>Impuestos en la moneda original</strong> del CFDI, sin convertir, y por eso nunca se suman monedas distintas: los totales y las tarjetas van separados por moneda. En un pago (P) los impuestos salen del complemento. Si un mismo CFDI trae impuestos en varias monedas, la moneda dice ""Varias"" y los impuestos quedan vacíos.</li>
    <li>Las tarjetas y el resumen cuentan CFDI distintos, no filas del detalle.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Filtrar por Contabilizado</strong> (Sí / No) y usar el enlace ""Ver"" de la tarjeta de no contabilizados para ir directo a lo que falta registrar.</li>
    <li><strong>Exportar:</strong> el PDF lleva solo la tabla");
            // Begins with a leading space so the joined text reads "la tabla de detalle"; dropping
            // it would merge the words.
            WriteLiteral(@" de detalle (un renglón por CFDI y póliza); el Excel agrega una hoja de resumen por empresa y moneda. Las empresas que no se incluyen aparecen como nota debajo de la tabla, con su motivo.</li>
    <li>La póliza se muestra con su tipo, folio y periodo. El mismo dato aparece como columna Póliza en el Historial.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>La lectura de la contabilidad es de solo consulta: Control Agent nunca escribe en CONTPAQi.</li>
    <li>Si el aviso dice que no se pudo leer la contabilidad de una empresa, pide a quien administra el servidor que revise el acceso a la base contable; mientras tanto, esa empresa no sale en el reporte.</li>
    <li>Un CFDI solo se reconoce como contabilizado si en CONTPAQi quedó asociado por su UUID; una póliza capturada sin asociar el CFDI aparecerá como ""No contabilizado"".</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Framework-injected via the private setter; not referenced by this page.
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
