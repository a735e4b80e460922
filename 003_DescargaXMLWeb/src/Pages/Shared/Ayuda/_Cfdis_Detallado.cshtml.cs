/*
 * Renders fixed Spanish help for the detailed CFDI tab, which shows line items of income, expense
 * and transfer CFDI or totals grouped by product. ExecuteAsync writes four constant strings, two
 * regular and two verbatim, and the text runs across the call boundaries. The fragment explains
 * the default period and status, the peso conversion, the grouping and net rules, the filters and
 * the Excel export.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    using DescargaXML.Core;
    using DescargaXML.PortalSat;
    using DescargaXML.Dalriren;
    using DescargaXML.Web;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.EntityFrameworkCore;
    using System.Threading.Tasks;
    using DescargaXML.Web.Pages.Shared;

    /// <summary>
    /// Razor finds this class through the Identifier path
    /// /Pages/Shared/Ayuda/_Cfdis_Detallado.cshtml.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cfdis_Detallado.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cfdis_Detallado : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Nothing is awaited, so the method finishes before returning its Task.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The text says amounts become MXN using each CFDI's own exchange rate. A
            // foreign-currency CFDI without one shows "sin tipo de cambio", is left out of the sum
            // and is counted on the card. Without filters, the page opens on the current month and
            // the default company.
            WriteLiteral("<p>Aquí ves cada concepto (partida) de tus CFDI de ingreso, egreso y traslado, o " +
"el total agrupado por producto o servicio. Es la pestaña para saber cuánto facturaste o gast" +
"aste en cada clave, sin abrir uno por uno los comprobantes. Está junto a CFDI y Retenciones " +
"en el Historial.</p>\r\n\r\n<h3 class=\"h6\">Cómo se calcula</h3>\r\n<ul>\r\n    <li><strong>Al abrir " +
"sin filtros</strong> ves el mes en curso y tu empresa predeterminada. Cualquier filtro que ap" +
"liques reemplaza esos valores.</li>\r\n    <li><strong>El periodo (Desde / Hasta) usa la fech" +
"a de emisión</strong> del CFDI.</li>\r\n    <li><strong>Solo entran los vigentes por omisión.</" +
"strong> Cambia el estatus si quieres ver también los cancelados.</li>\r\n    <li><strong>Los i" +
"mportes van en MXN</strong> con el tipo de cambio del propio CFDI. Si un CFDI en moneda extra" +
"njera no lo trae, la celda dice \"sin tipo de cambio\", ese importe no se suma y la tarjeta te" +
" avisa cuántas partidas son.</li>\r\n    <li><strong>Partidas:</strong> una fila por concepto " +
"del XML, en orden de ");
            // Per the text, Por producto groups rows with the same key and description, ignoring
            // case and extra spaces, and Neto is Facturado minus Notas de crédito. For example,
            // 1,000 invoiced and 200 in credit notes give 800. Transfers (T) appear in Partidas
            // but never in Por producto.
            WriteLiteral("fecha del CFDI, del más reciente al más antiguo. \"Sentido\" dice si la empresa emi" +
"tió el CFDI o lo recibió; \"Cliente o proveedor\" es la contraparte: el receptor si lo emitió" +
", el emisor si lo recibió.</li>\r\n    <li><strong>Por producto:</strong> suma los conceptos c" +
"on la misma clave y la misma descripción (sin distinguir mayúsculas ni espacios de más). Fac" +
"turado suma los ingresos y notas de crédito los egresos; el importe va neto de descuento, y " +
"Neto es Facturado menos Notas de crédito.</li>\r\n    <li><strong>Los traslados (T) no entran" +
" en Por producto:</strong> no cuentan en los reportes fiscales. Sí aparecen en Partidas.</li>" +
"\r\n    <li><strong>Tarjetas de arriba:</strong> cuentan todo el resultado filtrado, no solo la" +
" página. El neto suma ingresos y resta notas de crédito; los traslados no suman.</li>\r\n</ul>" +
"\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Clave de producto o ser" +
"vicio:</strong> escribe el inicio de la clave. \"8111\" trae toda la clase; la clave completa" +
", un solo producto.</li>\r\n");
            // A verbatim string, so any quote inside must be doubled. The key filter matches by
            // prefix: "8111" brings the whole class and a full key brings one product. A serie,
            // folio or UUID search ignores the period.
            WriteLiteral(@"    <li><strong>Descripción:</strong> escribe una palabra del concepto; la búsqueda ignora mayúsculas.</li>
    <li><strong>Separar por cliente o proveedor</strong> (en Por producto): divide cada producto según con quién se hizo la operación.</li>
    <li><strong>Serie, folio o UUID:</strong> como en el Historial, busca el documento en todos los periodos aunque el periodo del filtro sea otro.</li>
    <li><strong>Detalle del CFDI:</strong> haz clic en una partida (o en el ícono del ojo) para ver el comprobante completo. El PDF y el XML se bajan desde esa ventana.</li>
    <li><strong>Exportar Excel</strong> baja la vista activa completa (todas las partidas o todos los productos), no solo la página, con los filtros aplicados.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li><strong>Control Agent está leyendo los conceptos</strong> de los CFDI descargados antes de esta versión. Mientras aparezca el aviso, la lista puede estar incompleta; desaparece cuando termina la lectura.</li>
    <li>Con");
            // Completes the "Con" left at the end of the previous call: with a document filter the
            // period is not applied, and a CFDI without downloaded XML has no line items yet.
            WriteLiteral(" un documento escrito, el periodo no se aplica: el folio puede ser de otro mes.</li>\r\n    <li>Un CFDI sin XML descargado no tiene partidas todavía.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Provided by dependency injection before ExecuteAsync; the private setters keep them
        /// unchanged for the render.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
