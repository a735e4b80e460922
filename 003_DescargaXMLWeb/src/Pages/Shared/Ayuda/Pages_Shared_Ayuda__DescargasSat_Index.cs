/*
 * Renders a fixed block of Spanish help markup for the page that lists SAT bulk-download requests.
 * The markup covers what each status means, what each action button does, and limits such as the
 * 100 most recent rows and the 30-second reload. The class is a Razor page with an untyped model.
 * Its only work happens in ExecuteAsync, which writes one literal string to the output. No model,
 * query value or shared state changes what is written, so every request gets the same markup.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line hidden
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(1,65) "/Pages/Shared/Ayuda/_DescargasSat_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,57) "/Pages/Shared/Ayuda/_DescargasSat_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewComponents;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier metadata binds this class to the view path
    /// "/Pages/Shared/Ayuda/_DescargasSat_Index.cshtml", which is the key the view engine matches
    /// when that partial is requested. CreateNewOnMetadataUpdate makes hot reload build a
    /// replacement type rather than patch this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_DescargasSat_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__DescargasSat_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // WriteLiteral emits the string without HTML encoding, so the tags and escaped quotes
            // arrive as markup. The three pieces joined by + are constants, so they become one
            // string at compile time. The figures in the text are prose only: 2000 results per
            // request, 40 CFDI per company and type, 5-minute polling, a 2-day timeout, 1500 per
            // run, 100 rows and 30 seconds. Nothing here reads settings, so the text changes only
            // when this literal is edited.
            WriteLiteral("<p>Aquí ves cada solicitud que Control Agent le hace al SAT (Descarga Masiva) y en qué paso va. Casi todo avanza solo; los botones sirven para empujar una solicitud que se atoró.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Origen:</strong> \"Manual\" es la que pediste tú en Nueva descarga; \"Automatico\" es la de la sincronización programada. La sincronización pide, para cada empresa activa y por separado emitidas y recibidas, los últimos días hasta hoy (por omisión 2 días, una vez al día; ambos valores se cambian en Configuración).</li>\r\n    <li><strong>Orden de la descarga:</strong> primero se pide el ZIP de CFDI directo. Solo si el SAT responde que son demasiados resultados (más de 2000 por solicitud), la ventana se parte en rangos más chicos usando las fechas que ya se conocen. Si ni así se puede partir, se pide Metadata (la lista de UUID) y de ahí se piden los CFDI uno por uno; por corrida se piden como máximo 40 por empresa y tipo, el resto sigue en la siguiente. Metadata es el último re" +
                    "curso, no la primera opción.</li>\r\n    <li><strong>Estados:</strong> \"Esperando al SAT\" es una solicitud aceptada que el SAT aún no termina; \"En proceso\" y \"Listo para descargar\" siguen el aviso del SAT. Cada 5 minutos Control Agent consulta las que están esperando; cuando quedan listas descarga el paquete y manda los CFDI nuevos al ADD. Un aviso 404 del SAT se trata como pasajero (\"reintentar después\"), no como rechazo.</li>\r\n    <li><strong>\"Pendiente de reintento\"</strong> significa que se agotó la cuota del SAT. No se reintenta sola: el reintento es manual (botón Reintentar) o lo recoge una sincronización posterior que cubra esas fechas.</li>\r\n    <li><strong>\"Sin respuesta SAT\"</strong> aparece cuando el SAT no contestó una solicitud en 2 días (plazo por omisión); Control Agent deja de consultarla y ya no vuelve a entrar sola.</li>\r\n    <li><strong>Canceladas:</strong> una vez por semana se piden de nuevo las emitidas canceladas del año (el SAT no entrega XML cancelados de recibidas). Los recibidos cance" +
                    "lados los detecta una consulta diaria por UUID, con tope de 1500 CFDI por corrida.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Verificar estado</strong> pregunta ahora al SAT si ya terminó, sin esperar los 5 minutos.</li>\r\n    <li><strong>Descargar</strong> baja el paquete de una solicitud \"Listo\" y te dice cuántos CFDI son nuevos, cuántos ya existían y cuántos se rechazaron. Si la solicitud era de Metadata, deja en cola pedir los CFDI que descubrió.</li>\r\n    <li><strong>Reintentar</strong> depende de dónde se quedó el lote. Si ya tiene número de solicitud del SAT, retoma desde la etapa en que falló (verificar o descargar). Si nunca llegó a tenerlo (cuota agotada o rechazo al pedirla), crea una solicitud nueva con las mismas fechas y el renglón original queda como estaba.</li>\r\n    <li><strong>Ver CFDI de estas fechas</strong> abre el Historial con ese rango y esa empresa.</li>\r\n    <li><strong>Historial</strong> abre los pasos que registró Control Agent para ese lote: cuánd" +
                    "o se envió, cómo respondió el SAT, cuántos CFDI se cargaron al ADD y cuáles fallaron, con su UUID.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Solo ves las 100 solicitudes más recientes. Al entrar ves tu empresa predeterminada; elige \"Todas las empresas\" para ver el resto.</li>\r\n    <li>La página se recarga sola cada 30 segundos, solo mientras la tengas abierta y haya solicitudes esperando al SAT.</li>\r\n    <li>Este botón y los de Nueva descarga llaman al SAT real y gastan cuota; no los pulses de más.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Assigned by the Razor activator through dependency injection after construction, which
        /// is why it has a private setter and starts as default! to quiet the nullable check. Tag
        /// helpers use it for model expressions; ExecuteAsync never reads it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// URL builder, injected the same way; the help markup contains no generated links, so it
        /// goes unused here.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Helper for invoking view components; nothing in this page calls one.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// JSON serialization helper for inline scripts; the page emits no script, so it stays
        /// idle.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// HTML helper typed to the object model, matching RazorPage&lt;object&gt;; not used by the
        /// literal output above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
