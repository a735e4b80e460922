/*
 * Renders the static help text for the create and edit company form. It covers linking the company
 * by accounting GUID, validating the e.firma, the fiscal profile section and related rules.
 * ExecuteAsync appends four raw HTML literals in sequence to the output. It takes no model and
 * does no branching, so the result is identical on every request. The injected helper properties
 * are filled by the framework before rendering and are not read by the method.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;

    /// <summary>
    /// This path must match the name used when the help partial is requested. The metadata-update
    /// attribute swaps in a fresh type on a runtime update rather than editing this one.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_Editar.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_Editar : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// The method awaits nothing, so it completes synchronously. Because the literals are
        /// written unencoded, any markup inside them is sent to the browser as-is.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // This chunk stops in the middle of a strong element ("El GUID no"), and the next call
            // continues the same sentence. Reordering the calls, or inserting output between them,
            // would corrupt the markup.
            WriteLiteral("<p>Aquí das de alta una empresa o corriges sus datos: con quién se enlaza en el ADD y con qué e.firma descarga del SAT. Solo administradores.</p>\r\n\r\n<h3 class=\"h6\">Alta de una empresa</h3>\r\n<ul>\r\n    <li><strong>Lo más fácil es buscar por empresa de Contabilidad.</strong> Al elegirla, Control Agent lee el GUID que trae registrado esa contabilidad de CONTPAQi, comprueba que exista en el ADD y que no esté ya dada de alta, y marca sola esa empresa en el selector de abajo. El mensaje que aparece te dice si algo falla: la contabilidad no tiene GUID, no hay permiso de lectura sobre ella, no se encontró, no existe en el ADD o ya está registrada.</li>\r\n    <li><strong>El selector de empresas del ADD</strong> lista las empresas que el ADD conoce; las que ya diste de alta salen deshabilitadas. Al elegir una se llenan el RFC y la razón social (puedes corregirlos). Si no se pudo leer la lista, aparece un aviso y debes escribir el GUID a mano: se obtiene de la consola de DALRIREN, puerto 9081.</li>\r\n    <li><strong>El GUID no");
            // The trailing space after "vacío" is part of the sentence that the next chunk
            // finishes. Trimming the boundaries of these strings would run words together.
            WriteLiteral(" se cambia desde el formulario</strong>: en la edición queda de solo lectura. Si la contabilidad del ADD cambia, se hace en la sección Contabilidad, que pide revisar lo ya descargado.</li>\r\n    <li>Al guardar una empresa nueva pasas directo a «Obligaciones que no se evalúan», por si el contribuyente tiene una facilidad fiscal.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">e.firma</h3>\r\n<ul>\r\n    <li><strong>Para qué sirve:</strong> con ella se descarga del SAT y se consultan los documentos del portal (nunca con contraseña CIEC). La contraseña se guarda cifrada y no se vuelve a mostrar.</li>\r\n    <li><strong>Qué se valida al guardar:</strong> si subes un .cer nuevo (o cambias el RFC de una empresa que ya tenía .cer), el RFC del certificado debe coincidir con el RFC de la empresa. Si subes o cambias .cer, .key o contraseña y los tres están disponibles, se comprueba que la llave abra con esa contraseña y corresponda a ese certificado. Si algo no cuadra, no se guarda y el mensaje dice qué.</li>\r\n    <li><strong>Al editar, vacío ");
            // The text states the edit rule: an empty file or password field keeps the stored
            // value. This fragment only describes that rule; it does not enforce it.
            WriteLiteral("significa «conservar lo que ya hay»:</strong> puedes cambiar solo la contraseña, o solo los archivos, sin volver a subir todo.</li>\r\n    <li>Cada vez que guardas, Control Agent vuelve a revisar los pendientes de documentos y e.firma de esa empresa (por ejemplo, e.firma por vencer).</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Perfil fiscal</h3>\r\n<ul>\r\n    <li><strong>Qué captura aquí un administrador:</strong> el nombre del representante legal, la fecha de constitución, la escritura, la notaría, el registro estatal (ISN), la clave INFONAVIT, el correo y el teléfono de contacto, y las notas. Va en su propia sección, con su botón de guardar; no cambia los demás datos de la empresa.</li>\r\n    <li><strong>Qué no se captura:</strong> la vigencia de la e.firma, el representante que trae la e.firma, los CSD y los registros patronales se leen solos. Se ven en la página Perfil fiscal, a la que se llega desde el Inicio.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li><strong>Permiso de lectura en el ADD:</strong> para");
            // The leading space before "que" joins the previous chunk's "para" into one phrase.
            // The text gives RFC lengths of 12 characters for a legal entity and 13 for an
            // individual. This is help text only and does not validate anything.
            WriteLiteral(" que el estatus de los CFDI en el ADD funcione, el sitio necesita leer la base de metadatos de esa empresa. Si el sitio usa una cuenta de SQL Server configurada en la instalación, no hace falta nada más; si trabaja con autenticación de Windows, hay que dar ese permiso a la cuenta del sitio.</li>\r\n    <li><strong>La contabilidad ligada no se captura aquí.</strong> Control Agent identifica solo la(s) base(s) de CONTPAQi Contabilidad de la empresa comparando su GUID, la primera vez que revisa la contabilización, y la recuerda para no volver a buscarla.</li>\r\n    <li><strong>Inactiva</strong> deja la empresa fuera de descargas, documentos del portal y revisión de pendientes.</li>\r\n    <li>El responsable y los apoyos que ves en la edición son solo informativos; se cambian en Asignación. Lo mismo las obligaciones que no se evalúan (enlace «Revisar»).</li>\r\n    <li>El RFC debe tener 12 caracteres (persona moral) o 13 (física) y no puede repetirse entre empresas.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// The view activator injects these RazorInject properties before ExecuteAsync. The private
        /// setters keep them fixed for the lifetime of the page instance.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// The generic argument is object, matching the page's model type.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
