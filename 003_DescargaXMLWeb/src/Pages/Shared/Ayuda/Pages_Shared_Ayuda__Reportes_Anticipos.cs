/*
 * Renders a fixed Spanish help fragment for the advance-invoice report, explaining how an advance
 * is recognized, applied and offset, how its pending balance and state are derived, and which
 * filters and exports exist. All logic is in ExecuteAsync, which emits the text through four
 * consecutive WriteLiteral calls in order. It reads no model, parameter or injected helper, so
 * every render produces the same markup. The five injected helper properties are filled by the
 * Razor view activator before rendering.
 */
namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    /// <summary>
    /// The Identifier value ties this class to the partial's view path, so the two must stay
    /// identical or lookups by that path miss this type. CreateNewOnMetadataUpdate makes hot reload
    /// replace the whole type instead of patching it in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_Anticipos.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_Anticipos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Declared async but contains no await, which is why warning 1998 is suppressed around it.
        /// It completes synchronously and returns an already finished task. Output order is exactly
        /// the order of the WriteLiteral calls below.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // WriteLiteral writes the string raw, without HTML encoding, so the embedded tags
            // reach the page as markup. The calls are joined with no separator, and this one ends
            // mid-phrase ("Sustituciones") with the next starting at ":". Any edit at a boundary
            // must keep the pieces contiguous, or stray whitespace or broken words appear.
            WriteLiteral("<p>Sigue cada factura de anticipo hasta cerrarla: qué facturas de ingreso la aplican, qué egresos la compensan, cuánto falta por aplicar y en qué estado está. Hay una sección de emitidas (la empresa factura el anticipo) y otra de recibidas.</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Qué es un anticipo:</strong> un CFDI de ingreso vigente con un solo concepto, clave de producto 84111506, cantidad 1 y unidad ACT. Si falta cualquiera de esas condiciones no se trata como anticipo.</li>\r\n    <li><strong>Cómo se aplica:</strong> con una factura de ingreso con CFDI relacionado tipo 07 que apunta al anticipo. Una factura puede aplicar varios anticipos y un anticipo puede tener varias facturas.</li>\r\n    <li><strong>Cómo se compensa:</strong> con un egreso (nota de crédito) con relación 07 hacia esas facturas. Sin egreso el anticipo no cierra. Una devolución (egreso con relación 03 al anticipo) se descuenta del saldo, pero no sustituye al egreso de aplicación.</li>\r\n    <li><strong>Sustituciones");
            // A verbatim string, so a doubled quote ("") emits one quote character and its line
            // breaks are written as-is. The figures in the prose, such as 20 substitution levels
            // and the 1-peso tolerance, are text only; nothing in this class computes them, so
            // they must be updated by hand to match the calculation.
            WriteLiteral(@":</strong> si un anticipo sustituye a otros (relación 04), su cadena los incluye, y una factura relacionada con cualquiera de ellos cuenta para el anticipo vigente. Se siguen hasta 20 niveles.</li>
    <li><strong>Saldo por aplicar</strong> = total del anticipo menos egresos de aplicación y devoluciones, en la moneda del anticipo. Cada egreso se convierte con su propio tipo de cambio; si falta, ese egreso no se suma y la fila lleva el aviso. La columna ""Egresos"" ya incluye las devoluciones.</li>
    <li><strong>Estados:</strong> ""Sin aplicar"" (sin facturas ni devoluciones vigentes); ""Falta egreso"" (hay factura 07 pero ningún egreso vigente, aunque haya devolución); ""Cerrado"" (el saldo está dentro de más/menos 1 peso); ""Aplicado parcialmente"" (falta más de 1 peso); ""Importes no cuadran"" (los egresos pasan del total por más de 1 peso).</li>
    <li><strong>Cuando un egreso cubre varias facturas</strong>, se asigna entero al anticipo cuyo saldo iguala (con 1 peso de tolerancia); lo demás se reparte por fecha,");
            // A regular string again, using \r\n and \" escapes instead of verbatim quoting. It
            // continues the sentence cut off at "por fecha," in the previous call.
            WriteLiteral(" del anticipo más antiguo al más nuevo. Si las facturas aplican anticipos que no tienes descargados, el sobrante queda sin asignar y la fila lo avisa.</li>\r\n    <li><strong>La fecha final es la fecha de corte:</strong> los documentos posteriores no cuentan, y \"Sin aplicar\" muestra los días transcurridos hasta ese corte. La fecha inicial filtra por la fecha del anticipo.</li>\r\n    <li>Los cancelados se ven en la cadena (tachados, con importe cero) pero no suman.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Ver la cadena:</strong> el botón \"documentos\" de cada anticipo despliega el anticipo, sus facturas, egresos y devoluciones, con lo aplicado de cada uno y los avisos (cancelados, forma de pago distinta de 30, falta de tipo de cambio).</li>\r\n    <li><strong>Solo pendientes</strong> viene marcado y oculta los cerrados; desmárcalo para ver todo. Sin estados marcados se muestran todos.</li>\r\n    <li><strong>Un solo anticipo:</strong> si llegas desde un pendiente del Despacho, ves ");
            // Verbatim string that finishes the word split across calls ("ves " then "solo ese
            // anticipo").
            WriteLiteral(@"solo ese anticipo; ""Ver todos"" regresa a la lista.</li>
    <li><strong>PDF y Excel:</strong> el PDF incluye los documentos de cada anticipo; el Excel trae las hojas Emitidas, Recibidas, Movimientos (una fila por documento) y, si aplica, Sin anticipo.</li>
    <li>Al abrir sin filtros ves desde el 1 de enero del año anterior, no el mes en curso, porque un anticipo viejo sin aplicar es justo lo que se busca.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>La sección ""Facturas que aplican un anticipo no descargado o cancelado"" lista facturas con relación 07 cuyo anticipo no está en Control Agent o está cancelado sin sustituto.</li>
    <li>Cada anticipo que no está cerrado genera un pendiente en el Despacho, que se cierra solo cuando llega el egreso.</li>
    <li>Límites conocidos: si un anticipo cancelado se sustituye por una factura que no cumple la regla del anticipo, la cadena se pierde; un anticipo cancelado antes de descargarse no aparece como ""cancelado sin sustituto""; y una devolució");
            WriteLiteral("n que apunta a dos anticipos, con uno ya cubierto por un egreso, puede repartirse de forma imprecisa.</li>\r\n    <li>El tratamiento del IVA de los anticipos con facturas PPD no se calcula aquí: está en la Determinación de IVA.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each RazorInject property is assigned by the framework through its private setter before
        /// ExecuteAsync runs; none of them is read in this class.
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
