/*
 * Renders the pending items as state columns for PaginaPendientesModel, one section per entry in
 * Model.Columnas, each with a title, a total count and cards. Each card shows the item's own state
 * in data-pend-origen, a selection checkbox keyed by the item id, severity, type, heading, hours,
 * responsible person, due date and action buttons. It also carries the attributes that
 * VistaPendientes.Atributos writes. When a column holds fewer cards than its total, a link leads
 * to the list view using the ConsultaEnlace fragment plus the visibility flag that column needs.
 */
namespace DescargaXML.Web.Pages.Despacho
{
    using System.Buffers;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Razor;
    using DescargaXML.Core.Pendientes;
    using DescargaXML.Core.Dominio;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Despacho/_Columnas.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Despacho__Columnas : Microsoft.AspNetCore.Mvc.Razor.RazorPage<PaginaPendientesModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // ids is null when ViewData has no IEnumerable<int> under this key; ConsultaEnlace
            // receives it as it is.
            var ids = ViewData["EmpresaIds"] as IEnumerable<int>;
            // Every "see all" link in this view points at the list view, so Vista=lista is
            // appended once here rather than once per column.
            var consulta = Model.ConsultaEnlace(ids) + "&Vista=lista";

            WriteLiteral("<div class=\"dx-pend-columnas\">\r\n");
            foreach (var c in Model.Columnas)
            {
                // Adds the visibility flag that matches the column's items: postponed for
                // Pospuesto, resolved for Resuelto and Cerrado, and none for the other
                // columns.
                var filtroVer = c.Columna switch
                {
                    ColumnaEstado.Pospuesto => "&VerPospuestos=true",
                    ColumnaEstado.Resuelto or ColumnaEstado.Cerrado => "&VerResueltos=true",
                    _ => "",
                };
                WriteLiteral("        <section class=\"dx-pend-columna\" data-pend-columna=\"");
                // Writes the column's enum value into data-pend-columna.
                Write(c.Columna);
                WriteLiteral("\">\r\n            <div class=\"dx-pend-columna-cab\">\r\n                <h2 class=\"h6 mb-0\">");
                Write(c.Titulo);
                WriteLiteral("</h2>\r\n                <span class=\"dx-estado dx-estado-neutro\">");
                // Total counts all items in the column, which can be more than the cards rendered
                // below.
                Write(c.Total);
                WriteLiteral("</span>\r\n            </div>\r\n");
                // For example, a Total of 40 with 25 cards shows the link, and equal counts hide
                // it. If Tarjetas is empty while Total is positive, both this link and the "Sin
                // pendientes" text appear.
                if (c.Total > c.Tarjetas.Count)
                {
                    WriteLiteral("                <a class=\"small\"");
                    BeginWriteAttribute("href", " href=\"", 1044, "\"", 1067, 3);
                    WriteAttributeValue("", 1051, "?", 1051, 1, true);
                    WriteAttributeValue("", 1052, consulta, 1052, 9, false);
                    // filtroVer comes last, so the link of a Resuelto column ends in
                    // "&Vista=lista&VerResueltos=true".
                    WriteAttributeValue("", 1061, filtroVer, 1061, 6, false);
                    EndWriteAttribute();
                    WriteLiteral(">Ver todas en la lista</a>\r\n");
                }
                if (c.Tarjetas.Count == 0)
                {
                    WriteLiteral("                <p class=\"text-muted small\">Sin pendientes</p>\r\n");
                }
                foreach (var t in c.Tarjetas)
                {
                    WriteLiteral("                <article class=\"dx-pend-tarjeta\"");
                    BeginWriteAttribute("draggable", " draggable=\"", 1353, "\"", 1421, 1);
                    // Cards in the Cerrado column are not draggable; cards in every other column
                    // are.
                    WriteAttributeValue("", 1365, c.Columna == ColumnaEstado.Cerrado ? "false" : "true", 1365, 56, false);
                    EndWriteAttribute();
                    WriteLiteral("\r\n                         data-pend-origen=\"");
                    // data-pend-origen holds the card's own ColumnaEstado, not c.Columna of the
                    // section it is drawn in.
                    Write(t.ColumnaEstado);
                    WriteLiteral("\" ");
                    // Atributos output lands on the article, while the Atender button below
                    // carries only the bare data-pend-atender marker.
                    Write(VistaPendientes.Atributos((t), Model.EsAdministrador));
                    WriteLiteral(">\r\n                    <div class=\"d-flex align-items-center gap-2\">\r\n                        <input type=\"checkbox\" class=\"form-check-input mt-0\" data-pend-sel");
                    BeginWriteAttribute("value", " value=\"", 1697, "\"", 1710, 1);
                    // The checkbox value is the item id, and its label reads "Seleccionar:"
                    // followed by the RFC and the type name.
                    WriteAttributeValue("", 1705, t.Id, 1705, 5, false);
                    EndWriteAttribute();
                    BeginWriteAttribute("aria-label", " aria-label=\"", 1711, "\"", 1779, 3);
                    WriteAttributeValue("", 1724, "Seleccionar:", 1724, 12, true);
                    WriteAttributeValue(" ", 1736, t.Rfc, 1737, 6, false);
                    WriteAttributeValue(" ", 1743, VistaPendientes.NombreTipo(t.Tipo), 1744, 35, false);
                    EndWriteAttribute();
                    WriteLiteral(" />\r\n                        <span class=\"dx-mono\">");
                    Write(t.Rfc);
                    WriteLiteral("</span>\r\n                        <span");
                    BeginWriteAttribute("class", " class=\"", 1875, "\"", 1945, 3);
                    WriteAttributeValue("", 1883, "dx-estado", 1883, 9, true);
                    WriteAttributeValue(" ", 1892, VistaPendientes.ClaseSeveridad(t.Severidad), 1893, 44, false);
                    // ms-auto pushes the severity badge to the right end of the flex row.
                    WriteAttributeValue(" ", 1937, "ms-auto", 1938, 8, true);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    Write(VistaPendientes.Severidad(t.Severidad));
                    WriteLiteral("</span>\r\n                    </div>\r\n");
                    // AtenderPrimero decides from the item and Model.Hoy whether to show the
                    // "Atender primero" badge.
                    if (PrioridadPendientes.AtenderPrimero(t, Model.Hoy))
                    {
                        WriteLiteral("                        <div><span class=\"dx-estado dx-estado-alerta\">Atender primero</span></div>\r\n");
                    }
                    WriteLiteral("                    <div class=\"small text-muted\">");
                    Write(VistaPendientes.NombreTipo(t.Tipo));
                    WriteLiteral("</div>\r\n                    <div class=\"dx-pend-motivo\">");
                    // The heading is cut to 140 characters by Recortar before it is written.
                    Write(VistaPendientes.Recortar(VistaPendientes.Encabezado(t), 140));
                    WriteLiteral("\r\n");
                    if (t.Tipo == TipoPendiente.Manual)
                    {
                        WriteLiteral("                            <span class=\"dx-estado dx-estado-neutro ms-1\">");
                        // Manual items are tagged "Manual" when RecurrenteId is null and
                        // "Recurrente" otherwise; other types get no tag.
                        Write(t.RecurrenteId == null ? "Manual" : "Recurrente");
                        WriteLiteral("</span>\r\n");
                    }
                    WriteLiteral("                    </div>\r\n");
                    // The hours line appears only for positive hours; zero hides it.
                    if (t.Horas > 0)
                    {
                        WriteLiteral("                        <div class=\"small text-muted\"><i class=\"bi bi-clock\" aria-hidden=\"true\"></i> ");
                        Write(VistaPendientes.Horas(t.Horas));
                        WriteLiteral("</div>\r\n");
                    }
                    WriteLiteral("                    <div class=\"small text-muted\"><i class=\"bi bi-person\" aria-hidden=\"true\"></i> ");
                    // A null Responsable is shown as "Sin responsable".
                    Write(t.Responsable ?? "Sin responsable");
                    WriteLiteral("</div>\r\n                    <div");
                    BeginWriteAttribute("class", " class=\"", 3114, "\"", 3183, 2);
                    WriteAttributeValue("", 3122, "small", 3122, 5, true);
                    // Overdue items show their due-date text in red and semibold; all others stay
                    // muted.
                    WriteAttributeValue(" ", 3127, t.Vencido ? "text-danger fw-semibold" : "text-muted", 3128, 55, false);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    Write(VistaPendientes.Vence(t.Vencimiento));
                    WriteLiteral("</div>\r\n                    <div class=\"dx-pend-acciones\">\r\n                        <button type=\"button\" class=\"btn btn-primary btn-sm\" data-pend-atender>Atender</button>\r\n");
                    // EnlaceVisible, given the link and the admin flag, decides whether "Ir a
                    // resolver" is shown; its href is t.Enlace as stored.
                    if (VistaPendientes.EnlaceVisible(t.Enlace, Model.EsAdministrador))
                    {
                        WriteLiteral("                            <a class=\"btn btn-outline-primary btn-sm\"");
                        BeginWriteAttribute("href", " href=\"", 3585, "\"", 3601, 1);
                        WriteAttributeValue("", 3592, t.Enlace, 3592, 9, false);
                        EndWriteAttribute();
                        WriteLiteral(">Ir a resolver</a>\r\n");
                    }
                    WriteLiteral("                    </div>\r\n                </article>\r\n");
                }
                WriteLiteral("        </section>\r\n");
            }
            WriteLiteral("</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these properties through RazorInject before ExecuteAsync runs;
        /// default! only silences nullable warnings until then.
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
        public IHtmlHelper<PaginaPendientesModel> Html { get; private set; } = default!;
    }
}
