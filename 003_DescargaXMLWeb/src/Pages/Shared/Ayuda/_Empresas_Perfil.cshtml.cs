/*
 * Outputs the read-only help text for the company fiscal profile page. It covers e.firma validity,
 * the seal certificates found in recent CFDI, employer registrations from payroll receipts, and
 * the fields an administrator enters by hand. ExecuteAsync writes two raw HTML literals in
 * sequence and depends on no model or request state.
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
    /// The path must match the name used to locate this help partial; a runtime metadata update
    /// creates a fresh type instead of editing this one.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Empresas_Perfil.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Empresas_Perfil : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        public override async Task ExecuteAsync()
        {
            // This chunk ends on a bare "<", and the next call writes the rest of the h3 tag.
            // Splitting or reordering the two writes would break the heading markup.
            WriteLiteral("<p>Aquí ves los datos fiscales de la empresa que no da la constancia de situación fiscal. Es solo de consulta.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>e.firma:</strong> la vigencia (desde y hasta) y los días que le quedan. Si ya venció, la fecha sale marcada. Para una persona moral también aparecen el RFC y la CURP del representante legal que vienen en la e.firma; si no vienen, lo dice.</li>\r\n    <li><strong>Certificados de sello (CSD):</strong> los que aparecen en los CFDI emitidos de los últimos 30 días, con su número y su vencimiento.</li>\r\n    <li><strong>Registros patronales:</strong> los que aparecen en los recibos de nómina emitidos, con la fecha de pago del último recibo en que aparece.</li>\r\n    <li><strong>Datos capturados:</strong> el nombre del representante legal, la fecha de constitución, la escritura, la notaría, el registro estatal (ISN), la clave INFONAVIT, el correo y el teléfono de contacto y las notas. Los captura un administrador en Editar empresa.</li>\r\n</ul>\r\n\r\n<");
            // The text notes that only an administrator sees the Editar button. This fragment has
            // no role check of its own; it just renders the same sentence for every viewer.
            WriteLiteral("h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Los datos de la e.firma y de los CFDI se calculan solos; no se pueden cambiar aquí.</li>\r\n    <li>Si no ves un dato, puede que la e.firma no lo traiga o que la empresa no tenga CFDI o recibos de nómina recientes.</li>\r\n    <li>Solo un administrador ve el botón <em>Editar</em>, que lleva a la sección Perfil fiscal de Editar empresa.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// The view activator sets these RazorInject properties from dependency injection before
        /// rendering. The private setters stop later reassignment.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
