/*
 * Produces a constant Spanish help fragment for the page that gathers pending items across all of
 * a user's companies. The text explains how automatic items are detected and closed, what the
 * filters, cards and views show, and which actions exist, from bulk actions to hour logging. The
 * class is a Razor page over an untyped model. ExecuteAsync performs one WriteLiteral of a long
 * string made of six joined constants. The injected helper properties are never touched, so the
 * output is identical for every request and every user role.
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
#line (1,2)-(1,65) "/Pages/Shared/Ayuda/_Despacho_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,57) "/Pages/Shared/Ayuda/_Despacho_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewComponents;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Identifier pins this class to "/Pages/Shared/Ayuda/_Despacho_Index.cshtml", the path the
    /// view engine matches; CreateNewOnMetadataUpdate tells hot reload to emit a replacement type
    /// instead of editing this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Despacho_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Despacho_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The six pieces joined by + are constants, so they form one string at compile time
            // and one unencoded write. Several breaks fall mid-word, such as "o" + "tra" and "el "
            // + "resumen", so joining them with spaces or line breaks would corrupt the visible
            // words. Every number is fixed prose with no link to settings: Sunday 6:00, the
            // one-minute delay, the 20-second reload, day 17 of the next month, 12 months, 6 days,
            // 30 days, 100 per column, 500 items and 0.25 to 24 hours. By the text's own rule, an
            // item first seen in March with no due date of its own is shown as due on 17 April.
            WriteLiteral("<p>Despacho junta los pendientes de todas tus empresas: lo que Control Agent detecta solo y lo que tú o tu equipo agregan a mano. Es el lugar para repartir, atender y dar seguimiento; el detalle de un solo cliente está en su propia página.</p>\r\n\r\n<h3 class=\"h6\">Cómo se generan los pendientes</h3>\r\n<ul>\r\n    <li><strong>Los automáticos se revisan una vez por semana</strong> en todas las empresas activas, el día y la hora que fija un administrador en Configuración (por omisión, domingo a las 6:00, hora de México). Además, cuando algo cambia se revisa solo la parte afectada, un minuto después: termina una descarga de CFDI, de documentos o de declaraciones, subes documentos a mano, guardas una empresa o marcas obligaciones que no se evalúan.</li>\r\n    <li><strong>CFDI sin contabilizar es la excepción:</strong> como lee la contabilidad de CONTPAQi, solo se revisa en la corrida semanal o cuando pulsas «Actualizar mis empresas».</li>\r\n    <li><strong>«Actualizar mis empresas»</strong> revisa todo, una empresa tras o" +
                    "tra, en segundo plano (no es instantáneo). Mientras corre, el botón dice «Actualizando…» y la página se recarga sola cada 20 segundos. No puedes lanzar dos a la vez.</li>\r\n    <li><strong>Un pendiente se cierra solo</strong> cuando Control Agent deja de detectarlo en la siguiente revisión (la bitácora dice «Ya no se detecta»). Si cambia su severidad, lo anota en la bitácora.</li>\r\n    <li><strong>Si lo resuelves tú</strong> y es automático, queda como «Resuelto» (esperando confirmación) hasta que la revisión confirme que ya no se detecta. Si la situación empeora (sube de severidad), se abre un pendiente nuevo en lugar de reabrir el tuyo. Las cancelaciones tardías no se quitan solas mientras su periodo esté dentro de la ventana de revisión (año actual y anterior): resuélvelas tú.</li>\r\n    <li><strong>Vencimiento:</strong> cada fuente trae el suyo; si no trae, se toma el día 17 del mes siguiente a la primera vez que se detectó. Los manuales llevan el que capturaste.</li>\r\n    <li><strong>Responsable:</strong> " +
                    "todo pendiente nuevo hereda al responsable de la empresa (se cambia en Asignación). Al cambiar el responsable de una empresa, se pasan a la nueva persona los pendientes abiertos de la anterior y los que no tenían responsable.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Qué ves</h3>\r\n<ul>\r\n    <li><strong>Mis pendientes / Todos los visibles:</strong> un contador abre en «Mis pendientes»; los demás roles, en «Todos los visibles». Tu elección se recuerda en este navegador. «Todos los visibles» abarca solo las empresas que tu rol puede ver (administrador: todas; supervisor: las suyas y las de su equipo; contador: las suyas) y agrega el filtro por responsable.</li>\r\n    <li><strong>Periodo por omisión:</strong> los últimos 12 meses, <em>más</em> los de severidad alta de cualquier periodo (lo avisa debajo de los filtros). Si pones tu propio rango, se respeta tal cual. Los que no tienen periodo (opiniones, constancia, e.firma, errores) siempre aparecen.</li>\r\n    <li><strong>Pospuestos:</strong> no cuentan en las cifras ni en el " +
                    "resumen hasta que llega su fecha; entonces vuelven solos. En la Lista los ves con «Ver pospuestos».</li>\r\n    <li><strong>Resumen:</strong> una fila por empresa y una columna por tipo de pendiente (declaraciones, opiniones, documentos y e.firma, sin contabilizar, errores, cancelaciones, contabilidad electrónica, nómina SAT, EFOS, anticipos, buzón, INFONAVIT y manuales). El color de cada número es la severidad más alta que tiene. «Sin evaluar» es que alguna fuente aún no se ha revisado; «No se pudo revisar» nombra las que fallaron en su última revisión; «Actualizado hace…» es la revisión más antigua de las fuentes. Las empresas con lo más grave salen primero.</li>\r\n    <li><strong>Tarjetas de arriba:</strong> «Abiertos», «Alta severidad», «Vencidos» y «Sin responsable» no cuentan los pospuestos (que tienen su propia tarjeta). «Vencen esta semana» va de hoy a dentro de 6 días; hoy no cuenta como vencido. Las tarjetas respetan empresas, responsable, tipo, severidad y periodo, pero no los filtros «Ver resueltos» " +
                    "ni «Vencidos».</li>\r\n    <li><strong>Lista, Columnas y Calendario:</strong> la Lista puede mostrar resueltos y cerrados de hasta un año atrás; Columnas muestra los cerrados solo de los últimos 30 días y como máximo 100 por columna; el Calendario pone cada pendiente abierto en su fecha de vencimiento.</li>\r\n    <li><strong>De la instalación:</strong> si aparece este recuadro (solo administradores y supervisores), son avisos que afectan a todas las empresas, como la configuración. Se cierran solos cuando se corrige la causa.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Atender</strong> un pendiente abre su ventana con la bitácora completa. Comentar, resolver y reasignar quedan registrados con tu nombre. <strong>Resolver</strong> pide una nota de lo que se hizo; <strong>Posponer</strong> pide una fecha posterior a hoy; «Ir a resolver» te lleva a la pantalla donde se corrige.</li>\r\n    <li><strong>Reasignar</strong> solo ofrece a personas que ven esa empresa. Con muchos a la vez (" +
                    "hasta 500), los que ya cambiaron de estado o que la persona elegida no ve se omiten y el aviso te dice cuántos.</li>\r\n    <li><strong>Acciones sobre varios:</strong> selecciona filas y usa la barra que aparece. Cada acción solo se aplica a los que están en un estado válido para ella (por ejemplo, no se puede posponer uno ya resuelto).</li>\r\n    <li><strong>En Columnas</strong> puedes arrastrar una tarjeta (con mouse): de «Por atender» a «Pospuesto» abre la ventana para pedir la fecha; a «Resuelto» pide la nota; de «Pospuesto» o «Resuelto» a «Por atender» quita el aplazamiento o reabre el pendiente.</li>\r\n    <li><strong>Nuevo pendiente</strong> crea uno manual: título, vencimiento y severidad son obligatorios, y queda a cargo del responsable de la empresa. Solo los manuales se pueden editar.</li>\r\n    <li><strong>Horas:</strong> en cualquier pendiente, sin importar su estado, puedes registrar el tiempo trabajado (de 0.25 a 24 horas, en cuartos de hora, sin fechas futuras). Cada quien corrige o borra solo las " +
                    "suyas; todos ven todas. La pestaña «Horas» suma por cliente, persona y tipo, filtra por equipo y se exporta a Excel; por omisión abarca del día 1 del mes a hoy.</li>\r\n    <li><strong>Recurrentes</strong> (nómina, conciliación, cierres…) se definen en la página de cada cliente.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Los correos de aviso traen un enlace «Atender →» que abre esta pantalla directo en ese pendiente, con pospuestos incluidos para que lo encuentres.</li>\r\n    <li>Solo ves y tocas pendientes de las empresas que tu rol puede ver; un pendiente de una empresa ajena no se abre.</li>\r\n    <li>Las acciones masivas y la reasignación dejan constancia en la bitácora de cada pendiente.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Set by the Razor page activator from the service container after construction; the
        /// private setter and default! reflect that. Tag helpers would read it for model
        /// expressions, but this body does not.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// URL helper supplied by injection; the help text links nowhere, so it is unused.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Helper for rendering view components; none are invoked here.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// JSON serializer helper, idle because the fragment carries no script.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Html helper bound to object, in line with the page's model type; the single literal
        /// write above does not use it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
