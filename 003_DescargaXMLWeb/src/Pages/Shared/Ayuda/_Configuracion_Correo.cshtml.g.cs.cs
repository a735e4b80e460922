/*
 * Emits static Spanish help markup for the mail settings screen, covering required sender fields,
 * the send hour, who receives the pending-item summaries, the test message and the recent-sends
 * table. ExecuteAsync is the only working member, and it writes three literal pieces in sequence.
 * Nothing is computed, and no model or injected helper is used, so the wording and figures change
 * only when these strings are edited.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #line default
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    /// <summary>
    /// Maps this class to /Pages/Shared/Ayuda/_Configuracion_Correo.cshtml. A partial requested by
    /// that path renders from here.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Configuracion_Correo.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Configuracion_Correo : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// ExecuteAsync has no await and finishes synchronously, returning an already completed
        /// task.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// The numbers shown are plain text, not read from configuration: send hour 0 to 23 with default 8,
// port 587 for STARTTLS, and the last 30 rows. If a default elsewhere changes, the page keeps
// showing the old figure until this string is edited.
WriteLiteral("<p>Define con qué servidor de correo salen los resúmenes de pendientes y a qué hora. Solo los administradores entran aquí; cada persona elige su frecuencia en \"Mis avisos\".</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Qué se necesita para enviar:</strong> servidor, remitente y la dirección de Control Agent (va en los enlaces del correo; por ejemplo, http://servidor:8083, y se guarda sin diagonal final). Si falta alguno, no se envía ningún aviso y arriba aparece un aviso amarillo con lo que falta. Si la contraseña guardada ya no se puede leer, también se detiene hasta que la captures de nuevo.</li>\r\n    <li><strong>Hora de los avisos:</strong> de 0 a 23, hora de México, de lunes a viernes (por omisión, 8). Sábado y domingo no se envía nada. Se reprograma al guardar.</li>\r\n    <li><strong>Quién recibe y qué:</strong> los usuarios activos con correo capturado, según su propia frecuencia y niveles. Los pendientes de severidad Alta llegan al menos cada lunes, incluso a quien eligió \"Nunca\". Si a");
// Picks up mid-word from the previous call. Status names such as Enviado, Fallido and Sin
// pendientes appear only as display text here and are not matched against stored values.
WriteLiteral("lguien no tiene pendientes que avisar, no se le manda correo y queda como \"Sin pendientes\" en los envíos.</li>\r\n    <li><strong>Contraseña:</strong> se guarda cifrada y nunca vuelve a la pantalla. Dejarla vacía conserva la que ya estaba.</li>\r\n    <li><strong>Seguridad:</strong> STARTTLS (recomendado; puerto 587 por omisión), SSL o sin cifrado.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Enviar correo de prueba:</strong> lo manda solo a tu dirección, así que debes tenerla capturada en \"Mis datos\". No sustituye el resumen del día.</li>\r\n    <li><strong>Últimos envíos:</strong> las últimas 30 filas, con usuario, fecha, tipo (Resumen, Solo altos, Prueba), estado (Enviado, Fallido, Sin pendientes) y el motivo del error en palabras, sin la contraseña.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Si el resumen de una persona ya se envió hoy, no se vuelve a mandar aunque cambies la hora. Los fallidos y los \"Sin pendientes\" sí se reintentan en la siguiente corrida ");
// The final piece closes the last list with </ul> and a CRLF, so the three pieces together form
// well-nested HTML only when all of them are written.
WriteLiteral("del mismo día.</li>\r\n    <li>Si cambias la hora a una que ya pasó hoy, el envío de hoy se salta y el cambio rige desde el siguiente día hábil.</li>\r\n    <li>Un fallo con una persona no detiene a las demás.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers are unused here. They are assigned by the activator, so reading
        /// them in a constructor would see null.
        /// </summary>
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
