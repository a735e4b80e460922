/*
 * Renders a static Spanish help fragment for the month-by-month cross-check between the client and
 * supplier ledger and the company's CFDI, defining the liquidated, partial, provisioned-only and
 * no-policy states, how a bank-touching policy is detected, and the available filters and Excel
 * export. ExecuteAsync writes four raw literals in order and takes no model or input, so the
 * output is fixed. The five helper properties are injected by the framework and unused.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    /// <summary>
    /// Ties the class to its partial's path; both must change together.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_CruceContable.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_CruceContable : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Runs synchronously despite the async modifier (no await, warning 1998 suppressed). The
        /// text is split across four WriteLiteral calls that must stay contiguous.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Verbatim string; doubled quotes emit single quotes. The account groups (105, 201,
            // 202, 205, 206 and bank group 102) and the 1-12 month range are only stated here; no
            // check in this class uses them. The literal ends at "se liga a su" and the next one
            // supplies " factura".
            WriteLiteral(@"<p>Compara el auxiliar de clientes y proveedores de CONTPAQi con los CFDI que Control Agent tiene de la empresa, mes por mes. Te muestra qué está liquidado contra el banco, qué solo está provisionado, qué CFDI no tiene póliza, qué movimientos no traen UUID y qué UUID de las pólizas Control Agent no tiene vigentes.</p>

<h3 class=""h6"">Cómo se calcula</h3>
<ul>
    <li><strong>Una empresa y de 1 a 12 meses completos.</strong> Por omisión es el mes anterior. Solo se leen las contabilidades (bases ct…) vigentes de la empresa.</li>
    <li><strong>Cuentas del auxiliar:</strong> las subcuentas de los grupos 105, 201, 202, 205 y 206 que tienen movimientos o saldo en el rango. Un renglón de saldos por cuenta y, debajo, cada movimiento.</li>
    <li><strong>Banco:</strong> una póliza ""toca banco"" si alguno de sus movimientos va a una cuenta del grupo 102. Caja y tarjetas no cuentan como banco.</li>
    <li><strong>Liquidado:</strong> alguna póliza del CFDI (de cualquier mes) toca banco. Un pago (P) se liga a su");
            // Its leading space is the only separator between "su" and "factura" across the call
            // boundary.
            WriteLiteral(@" factura cuando la póliza de cobro trae el UUID de la factura.</li>
    <li><strong>Liquidado parcial:</strong> una factura PPD cuyos complementos que llegan al banco suman menos que su total.</li>
    <li><strong>Solo provisionado:</strong> tiene póliza, pero ninguna llega al banco. Una nota de crédito así se marca como normal, porque ese es su caso habitual.</li>
    <li><strong>Sin póliza:</strong> su UUID no aparece en ninguna póliza de la contabilidad.</li>
    <li><strong>Saldos sin cuadrar:</strong> los cargos y abonos del saldo de la cuenta no coinciden con la suma de sus movimientos. Suele pasar cuando los saldos de CONTPAQi no están recalculados.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Las tarjetas llevan a su pestaña</strong> (liquidados, parciales, solo provisionados, sin póliza, movimientos sin UUID y UUID desconocidos).</li>
    <li><strong>Filtra cada pestaña</strong> con las listas de su columna: grupo y lado en el auxiliar, sentido, tipo y estado en ");
            // Opens with "CFDI," to finish "estado en " from the previous literal. The stated
            // 5-minute caching of results is descriptive text; this class keeps no cache.
            WriteLiteral(@"CFDI, y estado en UUID desconocidos.</li>
    <li><strong>Abre cada cuenta</strong> para ver sus movimientos. El UUID de un CFDI lleva a su detalle.</li>
    <li><strong>Exportar Excel</strong> sale con todas las pestañas y todos los renglones, sin los filtros de la pantalla.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>El cruce no empareja ni sugiere pólizas: solo muestra lo que encuentra. Un movimiento sin UUID puede ser una operación real sin CFDI, por ejemplo un pago al extranjero.</li>
    <li>Un pago (P) cuenta como liquidado por su factura solo si la póliza de cobro cae en el mismo mes que la fecha del pago.</li>
    <li>La lectura de la contabilidad es de solo consulta: Control Agent nunca escribe en CONTPAQi.</li>
    <li>El resultado se guarda 5 minutos. Si asociaste un UUID en CONTPAQi hace un momento, espera a la siguiente consulta.</li>
    <li>Si aparece el aviso de que una contabilidad no se está leyendo, sus renglones no se cuentan. Pide a quien administra el servidor ");
            // Regular string with \r\n escapes; finishes the last sentence and closes the list.
            WriteLiteral("que revise el acceso a esa base.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Assigned by the view activator through the private setter; ExecuteAsync does not use it.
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
