/*
 * Outputs an unchanging Spanish help fragment for the tax mailbox screen. It covers the weekday
 * automatic review, the unopened notifications that are only listed, notified items, cancellation
 * requests, messages and the manual review buttons. ExecuteAsync writes four constant HTML strings
 * one after another. Sentences and words continue across the call boundaries, so the order of the
 * calls is part of the output. The text also explains how the approximate due date is counted.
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
    /// Razor maps the view path in Identifier to this class, so it must match
    /// /Pages/Shared/Ayuda/_BuzonTributario_Index.cshtml.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_BuzonTributario_Index.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__BuzonTributario_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// No await inside, so the Task is returned already completed.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The text sets the schedule: Monday to Friday at the configured hour (9:00 Mexico
            // time by default), one login per active company per day, skipping a company that
            // already had a successful review that day. "Vence aprox." counts 3 business days,
            // skipping weekends and the listed official holidays. For example, a notice dated on a
            // Friday with no holiday in between shows the following Wednesday.
            WriteLiteral("<p>Muestra lo que el Buzón Tributario del SAT tiene de la empresa: notificaciones," +
" notificaciones por abrir, solicitudes de cancelación de facturas y comunicados. Control Ag" +
"ent solo lee; nunca abre ni firma nada.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li>" +
"<strong>Revisión automática:</strong> de lunes a viernes, a la hora configurada (por omisió" +
"n 9:00, hora de México), entra con la e.firma a cada empresa activa que aún no tiene una rev" +
"isión exitosa ese día, una tras otra y con pausa entre empresas. Un solo acceso por empresa " +
"al día. Al terminar cierra la sesión.</li>\r\n    <li><strong>Notificaciones por abrir:</stro" +
"ng> Control Agent no las abre porque abrirlas exige firmar el acuse con tu e.firma. Solo las" +
" lista. \"Vence aprox.\" cuenta 3 días hábiles (lunes a viernes, sin contar los festivos ofici" +
"ales: 1 de enero, primer lunes de febrero, tercer lunes de marzo, 1 y 5 de mayo, 16 de septi" +
"embre, tercer lunes de noviembre, 25 de diciembre y el 1 de octubre de cada cambio de gobier" +
"no; tampoco los días ");
            // Continues the holiday list with the days the SAT declares non-working. Counting
            // starts at the notice date or, when the SAT gives none, at the first day the item was
            // seen. Only notified items from the last 6 months are kept, an existing folio only
            // gains its missing PDFs, and a PDF whose folio differs is discarded and requested
            // again.
            WriteLiteral("que el SAT declara inhábiles en la RMF, como Semana Santa o los periodos de vacacion" +
"es, que Control Agent ya incluye y se actualizan con cada versión) desde la fecha de aviso, o" +
" desde el día en que se vio por primera vez si el SAT no la trae; se pone en rojo al pasar. " +
"Cuando el SAT solo informa cuántas hay, sale un renglón sin folio (\"Hay N por abrir; revísalas " +
"en el portal\").</li>\r\n    <li><strong>Aviso de firma:</strong> si durante la revisión el SAT" +
" pidió firmar, lo que ya se leyó queda guardado y aparece un aviso amarillo con el paso don" +
"de ocurrió. No cuenta como error.</li>\r\n    <li><strong>Notificados:</strong> solo entran l" +
"as de los últimos 6 meses. Un folio nuevo se guarda con sus PDF (Aviso, Acto y Acuse); uno q" +
"ue ya existía solo recibe los PDF que le faltaban. Un PDF que no corresponde al folio de su r" +
"englón se descarta y se vuelve a pedir en la siguiente revisión. \"Surte efectos\" sale del acu" +
"se. Un botón gris significa que ese PDF no se ha podido bajar.</li>\r\n    <li><strong>Solicit" +
"udes de cancelac");
            // Says cancellation requests are one row per UUID and are never deleted, and that
            // their status comes from the CFDI already downloaded. Each new message opens a
            // medium-priority pending item, except cancellation-request messages, which already
            // have their own.
            WriteLiteral("ión:</strong> una fila por UUID y nunca se borran. \"Vence aprox.\" también cuenta 3" +
" días hábiles desde la fecha de la solicitud. \"Estatus en la app\" lo toma de los CFDI que C" +
"ontrol Agent ya descargó (Vigente o Cancelado); \"No está en la app\" quiere decir que ese UU" +
"ID no está descargado. Si lo está, el UUID abre el Historial de ese día.</li>\r\n    <li><str" +
"ong>Mis comunicados:</strong> se guardan los de los últimos 6 meses con su asunto y su texto" +
"; pulsa el asunto para leerlo. Control Agent los lee sin abrirlos, así que en el portal sigu" +
"en como estaban; \"En el SAT\" dice si allá ya están leídos. Cada comunicado nuevo abre un pe" +
"ndiente de prioridad media en Despacho, que marcas como resuelto cuando lo revises; los de s" +
"olicitud de cancelación no, porque ya tienen el suyo con plazo.</li>\r\n    <li>Una parte que" +
" no se pudo leer nunca borra lo que ya estaba guardado.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que " +
"puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Revisar ahora</strong> hace una revisión de la emp" +
"resa elegida; <strong>Revis");
            // Says "Revisar todas" goes through the user's assigned companies with pauses and
            // stops after login errors on 2 companies in a row. The period filter defaults to half
            // a year, and cancellation requests honour only its start date. On a first review,
            // only items from the last 30 days create pending work.
            WriteLiteral("ar todas</strong> las hace de las empresas que tienes asignadas, una tras otra co" +
"n pausa, y se detiene si el portal del SAT responde con error de entrada en 2 empresas segui" +
"das.</li>\r\n    <li>Si ya hay una revisión en curso de esa empresa, no se empalma otra.</li>" +
"\r\n    <li>El periodo filtra solo lo ya guardado: \"Desde\" y \"Hasta\" acotan las notificadas y" +
" los comunicados, y las solicitudes de cancelación solo respetan \"Desde\". Las notificacione" +
"s por abrir siempre salen completas. Por omisión es el último medio año.</li>\r\n</ul>\r\n\r\n<h3 " +
"class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>En la primera revisión de una empresa, solo la" +
"s notificaciones y los comunicados de los últimos 30 días generan pendiente en Despacho; lo" +
"s anteriores se guardan sin pendiente.</li>\r\n    <li>Cada acceso al portal cuenta: el SAT se" +
" pone lento con muchos accesos en el día, por eso no se repite una revisión exitosa el mismo" +
" día.</li>\r\n    <li>Los vencimientos son aproximados; confirma la fecha real en el portal d" +
"el SAT.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Set by dependency injection before rendering; the private setters keep them fixed during
        /// the render.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
