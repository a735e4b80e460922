/*
 * Emits unchanging Spanish help markup for the PDF upload screen. The text describes a two-step
 * flow, reading and then saving, and lists the document kinds recognised, how the company is taken
 * from the RFC, the row states, what counts as a duplicate and the side effects of saving.
 * ExecuteAsync makes one literal write built from two constant pieces. The model is untyped and
 * unused, as are the injected helpers, so the output is the same on every request.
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
#line (1,2)-(1,65) "/Pages/Shared/Ayuda/_Documentos_Cargar.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,57) "/Pages/Shared/Ayuda/_Documentos_Cargar.cshtml"
using Microsoft.AspNetCore.Mvc.ViewComponents;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Identifier ties the class to "/Pages/Shared/Ayuda/_Documentos_Cargar.cshtml" for view
    /// lookup; the metadata-update attribute makes hot reload produce a new type when the view
    /// changes.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Documentos_Cargar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Documentos_Cargar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The two constants join at compile time into one unencoded write; the split falls
            // inside "pe" + "ndientes", so the halves must be joined with nothing between them.
            // The limits quoted are prose only: 20 files, 5 MB each and 25 MB in total. By those
            // figures the total cap binds first, since five files at 5 MB already reach 25 MB,
            // well short of twenty. The year-2000 floor and the 2-hour cleanup are likewise plain
            // text.
            WriteLiteral("<p>Para meter a Control Agent los PDF que no se pudieron bajar solos del portal del SAT o del IMSS (o que te entregó el cliente). Primero se leen, tú los revisas y solo entonces se guardan.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Dos pasos:</strong> \"Leer PDF\" reconoce el tipo de documento y saca sus datos, pero no guarda nada. Abajo revisas cada renglón y marcas \"Guardar\" en los que estén bien.</li>\r\n    <li><strong>Qué reconoce:</strong> constancia de situación fiscal, opinión de cumplimiento del SAT y del IMSS, declaración mensual, DIOT, declaración anual y acuses de contabilidad electrónica. De las declaraciones puedes subir la declaración, su acuse o su comprobante de pago. Lo que no reconoce se captura a mano.</li>\r\n    <li><strong>La empresa sale del RFC del PDF.</strong> Si el PDF trae RFC, la empresa se fija sola y no se puede cambiar; si ese RFC no es una empresa activa de Control Agent, el renglón se rechaza. Si el RFC no se pudo leer, eliges la empresa y capturas los datos " +
                    "tú, y en la bitácora queda anotado \"datos capturados a mano; RFC no validado\".</li>\r\n    <li><strong>Estados del renglón:</strong> \"Leído\" (listo para guardar), \"Falta capturar\" (te dice qué campo falta), \"Rechazado\" (empresa que no es activa o que no tienes asignada), \"Ya existe\" y \"No es PDF\".</li>\r\n    <li><strong>Qué cuenta como \"Ya existe\":</strong> la constancia, si es el mismo archivo ya guardado; la opinión, si ya hay una del mismo sentido en ese mes igual o más reciente; la declaración, si esa operación ya tiene ese documento (declaración, acuse o pago); el acuse de contabilidad, si ese envío ya tiene el acuse del mismo tipo. En un acuse de procesamiento, si el SAT ya lo marcó como aceptado o rechazado, lo que bajó el SAT manda y no se cambia a mano.</li>\r\n    <li><strong>Efectos al guardar:</strong> una opinión guardada reemplaza a la del mismo mes y sentido. Un comprobante de pago marca la declaración como pagada; un acuse completa el importe a cargo que faltaba. Después se vuelven a evaluar los pe" +
                    "ndientes de esa empresa (documentos vigentes, opiniones, declaraciones o contabilidad electrónica, según el tipo).</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Límites por carga: 20 archivos, 5 MB cada uno y 25 MB en total.</li>\r\n    <li>La fecha del documento no puede ser posterior a hoy ni anterior al año 2000.</li>\r\n    <li>Los PDF de una carga sin guardar son temporales: se borran a las 2 horas; pasado ese tiempo hay que volver a subirlos.</li>\r\n    <li>Lo subido aquí se marca con el origen \"Subida en Subir documentos\" en las pantallas de cada documento.</li>\r\n    <li>Solo puedes guardar documentos de empresas que tienes asignadas.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Provided by the Razor activator through dependency injection after construction, hence
        /// the private setter and default!; tag helpers would use it, this body does not.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// URL helper from the container; the page builds no links.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// View-component helper, never called by the literal output.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// JSON helper, unused since no script is written.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// HTML helper typed to object to match RazorPage&lt;object&gt;; ExecuteAsync writes around
        /// it directly.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
