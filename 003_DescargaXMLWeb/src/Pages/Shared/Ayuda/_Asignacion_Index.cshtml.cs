/*
 * Writes a constant Spanish help fragment for the company-assignment screen. It covers who may see
 * which companies, how open pending items move to a new responsible person, what the row save and
 * the bulk assign change, and what a supervisor may not touch. ExecuteAsync writes three constant
 * HTML strings back to back. The text runs straight across the call boundaries, so the calls must
 * stay in this order. Nothing depends on the model or the request.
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
    /// Razor resolves the view /Pages/Shared/Ayuda/_Asignacion_Index.cshtml to this class through
    /// the Identifier value, and hot reload recreates the type when its metadata changes.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Asignacion_Index.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Asignacion_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Runs to completion without awaiting and writes only literal markup.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The text states the visibility rule: administrators see all companies, an accountant
            // sees those where they are responsible or support, and a supervisor also sees their
            // team's. New pending items go to the responsible person; on a change, the previous
            // person's open items and the ownerless ones move over. This literal ends inside the
            // word "no", which the next call completes.
            WriteLiteral("<p>Aquí defines quién es responsable de cada empresa y quién la apoya. Esa asigna" +
"ción decide qué empresas ve cada persona en Control Agent y a quién le toca cada pendiente." +
"</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Quién ve qué:</strong> un" +
" administrador ve todas las empresas. Un contador ve las empresas donde es responsable o apo" +
"yo. Un supervisor ve las suyas y también las de las personas de su equipo.</li>\r\n    <li><st" +
"rong>Los pendientes siguen al responsable:</strong> los pendientes nuevos de una empresa se " +
"asignan a su responsable. Al cambiarlo, los pendientes abiertos del responsable anterior y l" +
"os que no tenían dueño pasan a la nueva persona, y cada cambio queda en la bitácora del pend" +
"iente. Los apoyos ven la empresa pero no reciben sus pendientes.</li>\r\n    <li><strong>Sin " +
"responsable:</strong> la tarjeta cuenta las empresas sin responsable; ahí los pendientes nue" +
"vos quedan sin dueño y se incluyen en el resumen por correo del administrador.</li>\r\n    <l" +
"i><strong>Un responsable no");
            // Continues mid-sentence. It describes the per-row save, which ignores unsaved edits
            // in other rows, and the bulk assign of up to 500 rows. The bulk assign changes only
            // the responsible person and is all or nothing, so one company that cannot be assigned
            // leaves every company unchanged.
            WriteLiteral(" es apoyo de la misma empresa:</strong> si eliges a alguien como responsable, se quit" +
"a de los apoyos.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><stro" +
"ng>Guardar por fila:</strong> el responsable y los apoyos se guardan juntos con el botón de " +
"esa fila; lo que cambies en otras filas sin guardar no se aplica.</li>\r\n    <li><strong>Asi" +
"gnar responsable a varias:</strong> marca las filas, elige a la persona y pulsa el botón de arri" +
"ba (hasta 500 por vez). Solo cambia el responsable; los apoyos se conservan (salvo la person" +
"a que pasa a ser responsable). Es todo o nada: si una empresa no se puede asignar, no se cam" +
"bia ninguna.</li>\r\n    <li><strong>Filtros:</strong> «Persona» muestra las empresas donde es" +
"a persona es responsable <em>o</em> apoyo; «Equipo del responsable» filtra por el equipo de " +
"quien es responsable; «Solo sin responsable» deja las que nadie lleva.</li>\r\n</ul>\r\n\r\n<h3 c" +
"lass=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li><strong>Los contadores no entran a esta panta" +
"lla.</strong> Los adm");
            // Starts inside "administradores". It lists the supervisor limits: a responsible
            // person outside the supervisor's team stays unchanged and supports the supervisor
            // cannot see are preserved. It also warns that leaving a company with nobody from the
            // team hides it after saving.
            WriteLiteral("inistradores pueden elegir a cualquier usuario activo; un supervisor solo puede e" +
"legirse a sí mismo y a su equipo.</li>\r\n    <li><strong>Límites del supervisor:</strong> no" +
" puede cambiar ni quitar a un responsable que esté fuera de su equipo (solo dejarlo igual), y " +
"los apoyos de fuera de su equipo se conservan aunque no los vea en la lista.</li>\r\n    <li" +
">Si como supervisor dejas una empresa sin nadie de tu equipo, dejarás de verla al guardar; e" +
"l aviso te lo dice.</li>\r\n    <li>Las empresas inactivas también aparecen (con la marca «Inac" +
"tiva»), pero Control Agent no les genera pendientes ni descarga.</li>\r\n    <li>Solo aparece" +
"n usuarios activos en las listas. Cuando se elimina a un usuario, sus empresas y pendientes s" +
"e reparten desde Usuarios.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Filled by dependency injection before rendering; the private setters keep them fixed for
        /// the page's lifetime.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
