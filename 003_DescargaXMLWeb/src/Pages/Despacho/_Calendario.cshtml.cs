/*
 * Renders the month calendar of pending items for PaginaPendientesModel as three parts: a
 * navigation bar, a seven-column grid of day cells, and a list that repeats each in-month day that
 * has items. Every link starts with the query fragment that Model.ConsultaEnlace returns for the
 * company ids found in ViewData. Each link then adds its own view and date parameters. Each item
 * is drawn as a button whose class, title and extra attributes come from VistaPendientes. The grid
 * shows at most three items per day, while the list below shows all of them.
 */
namespace DescargaXML.Web.Pages.Despacho
{
    using System;
    using System.Linq;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Razor;
    using DescargaXML.Core.Pendientes;
    using DescargaXML.Core.Dominio;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Despacho/_Calendario.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Despacho__Calendario : Microsoft.AspNetCore.Mvc.Razor.RazorPage<PaginaPendientesModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // C supplies the shown month (Anio, Mes), today's date (Hoy) and the Dias sequence
            // that drives both the grid and the list below.
            var C = Model.Calendario;
            // The as cast yields null when the entry is missing or is not an IEnumerable<int>, and
            // that value goes to ConsultaEnlace unchanged.
            var ids = ViewData["EmpresaIds"] as IEnumerable<int>;
            var consulta = Model.ConsultaEnlace(ids);
            // Builds the link for a month as the fragment, then calendar view, then the month as a
            // four-digit year and a two-digit month, so month 3 is written as 03. Only the year
            // and month of m reach the link, so any day of the target month gives the same result.
            string Mes(DateOnly m) => $"?{consulta}&Vista=calendario&Mes={m:yyyy-MM}";
            // First day of the shown month; AddMonths on it handles the change of year, so month 1
            // steps back to month 12 of the previous year and month 12 forward to month 1 of the
            // next.
            var inicio = new DateOnly(C.Anio, C.Mes, 1);
            var titulo = VentanaPendientes.NombreMes(C.Mes);
            // Uppercases only the first letter, using the invariant culture, and keeps the rest as
            // NombreMes returned it.
            titulo = char.ToUpperInvariant(titulo[0]) + titulo.Substring(1);
            // Sunday comes first because DayOfWeek numbers Sunday as 0, and the list below indexes
            // this array with that value.
            string[] dias = ["domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado"];

            WriteLiteral("<div class=\"dx-pend-cal-barra\">\r\n    <a class=\"btn btn-outline-primary btn-sm\"");
            BeginWriteAttribute("href", " href=\"", 866, "\"", 906, 1);
            WriteAttributeValue("", 873, Mes(inicio.AddMonths(-1)), 873, 33, false);
            EndWriteAttribute();
            WriteLiteral(" aria-label=\"Mes anterior\">‹</a>\r\n    <h2 class=\"h5 mb-0\">");
            Write(titulo);
            WriteLiteral(" ");
            Write(C.Anio);
            WriteLiteral("</h2>\r\n    <a class=\"btn btn-outline-primary btn-sm\"");
            BeginWriteAttribute("href", " href=\"", 1037, "\"", 1076, 1);
            WriteAttributeValue("", 1044, Mes(inicio.AddMonths(1)), 1044, 32, false);
            EndWriteAttribute();
            WriteLiteral(" aria-label=\"Mes siguiente\">›</a>\r\n    <a class=\"btn btn-primary btn-sm\"");
            BeginWriteAttribute("href", " href=\"", 1149, "\"", 1212, 1);
            // The "Hoy" link targets the month that holds C.Hoy, built from its own first day
            // rather than from inicio, so it works whichever month is shown.
            WriteAttributeValue("", 1156, Mes(new DateOnly(C.Hoy.Year, C.Hoy.Month, 1)), 1156, 56, false);
            EndWriteAttribute();
            WriteLiteral(">Hoy</a>\r\n</div>\r\n<p class=\"form-text\">El calendario muestra los pendientes por su fecha de vencimiento; el filtro de periodo no aplica aquí.</p>\r\n\r\n<div class=\"dx-pend-cal\" aria-label=\"Calendario de vencimientos\">\r\n");
            // Column headers run Monday to Sunday, an order different from the dias array, which
            // follows DayOfWeek.
            foreach (var dia in new[] { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" })
            {
                WriteLiteral("        <div class=\"dx-pend-cal-cab\">");
                Write(dia);
                WriteLiteral("</div>\r\n");
            }
            // Each entry of C.Dias becomes one cell, including days outside the shown month, which
            // get the fuera class.
            foreach (var dia in C.Dias)
            {
                // The classes add up: a day outside the month that is also today gets
                // "dx-pend-cal-dia dx-pend-cal-fuera dx-pend-cal-hoy".
                var clase = "dx-pend-cal-dia"
                    + (dia.DelMes ? "" : " dx-pend-cal-fuera")
                    + (dia.EsHoy ? " dx-pend-cal-hoy" : "");
                WriteLiteral("        <div");
                BeginWriteAttribute("class", " class=\"", 1705, "\"", 1720, 1);
                WriteAttributeValue("", 1713, clase, 1713, 7, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n            <div class=\"dx-pend-cal-num\">");
                Write(dia.Fecha.Day);
                WriteLiteral("</div>\r\n");
                // At most three items per cell; any further items are reached only through the "+N
                // más" link below.
                foreach (var t in dia.Pendientes.Take(3))
                {
                    WriteLiteral("                <button type=\"button\"");
                    BeginWriteAttribute("class", " class=\"", 1906, "\"", 2055, 4);
                    WriteAttributeValue("", 1914, "dx-pend-pastilla", 1914, 16, true);
                    // Each suffix carries its own leading space and is empty when its flag is
                    // false, so the class is pastilla plus the severity class plus vencido and
                    // pospuesto only as they apply.
                    WriteAttributeValue(" ", 1930, VistaPendientes.ClaseSeveridad(t.Severidad), 1931, 44, false);
                    WriteAttributeValue("", 1975, t.Vencido ? " dx-pend-vencido" : "", 1975, 38, false);
                    WriteAttributeValue("", 2013, t.Pospuesto ? " dx-pend-pospuesto" : "", 2013, 42, false);
                    EndWriteAttribute();
                    // The tooltip is the item heading, a middle dot, then the responsible person,
                    // or "Sin responsable" when that is null.
                    BeginWriteAttribute("title", "\r\n                        title=\"", 2056, "\"", 2159, 3);
                    WriteAttributeValue("", 2089, VistaPendientes.Encabezado(t), 2089, 30, false);
                    WriteAttributeValue(" ", 2119, "·", 2120, 2, true);
                    WriteAttributeValue(" ", 2121, t.Responsable ?? "Sin responsable", 2122, 37, false);
                    EndWriteAttribute();
                    // The button carries the bare data-pend-atender marker plus whatever
                    // VistaPendientes.Atributos writes for the item and the admin flag.
                    WriteLiteral(" data-pend-atender ");
                    Write(VistaPendientes.Atributos((t), Model.EsAdministrador));
                    WriteLiteral(">\r\n                    <span class=\"dx-mono\">");
                    Write(t.Rfc);
                    WriteLiteral("</span> ");
                    Write(VistaPendientes.NombreTipo(t.Tipo));
                    WriteLiteral("\r\n                </button>\r\n");
                }
                // For example, a day with five items shows three buttons and a link reading "+2
                // más".
                if (dia.Pendientes.Count > 3)
                {
                    WriteLiteral("                <a class=\"dx-pend-cal-mas\"");
                    // The overflow link switches to list view filtered by that day's due date in
                    // yyyy-MM-dd form. It also sets VerPospuestos=true, since cells can show
                    // postponed items.
                    BeginWriteAttribute("href", " href=\"", 2481, "\"", 2571, 5);
                    WriteAttributeValue("", 2488, "?", 2488, 1, true);
                    WriteAttributeValue("", 2489, consulta, 2489, 9, false);
                    WriteAttributeValue("", 2498, "&Vista=lista&VenceEl=", 2498, 21, true);
                    WriteAttributeValue("", 2519, dia.Fecha.ToString("yyyy-MM-dd"), 2519, 33, false);
                    WriteAttributeValue("", 2552, "&VerPospuestos=true", 2552, 19, true);
                    EndWriteAttribute();
                    WriteLiteral(">+");
                    Write(dia.Pendientes.Count - 3);
                    WriteLiteral(" más</a>\r\n");
                }
                WriteLiteral("        </div>\r\n");
            }
            WriteLiteral("</div>\r\n\r\n");
            WriteLiteral("<ul class=\"dx-pend-cal-lista\">\r\n");
            // Only in-month days that have items are listed, with no three-item cap, so every item
            // of such a day is written again here.
            foreach (var d in C.Dias.Where(d => d.DelMes && d.Pendientes.Count > 0))
            {
                WriteLiteral("        <li class=\"dx-card\">\r\n            <div class=\"fw-semibold mb-1\">");
                // The DayOfWeek number picks the Spanish name; for example, a Wednesday is 3,
                // which gives "miércoles".
                Write(dias[(int)d.Fecha.DayOfWeek]);
                WriteLiteral(" ");
                Write(d.Fecha.Day);
                WriteLiteral("</div>\r\n");
                foreach (var t in d.Pendientes)
                {
                    WriteLiteral("                <button type=\"button\"");
                    BeginWriteAttribute("class", " class=\"", 3113, "\"", 3262, 4);
                    WriteAttributeValue("", 3121, "dx-pend-pastilla", 3121, 16, true);
                    WriteAttributeValue(" ", 3137, VistaPendientes.ClaseSeveridad(t.Severidad), 3138, 44, false);
                    WriteAttributeValue("", 3182, t.Vencido ? " dx-pend-vencido" : "", 3182, 38, false);
                    WriteAttributeValue("", 3220, t.Pospuesto ? " dx-pend-pospuesto" : "", 3220, 42, false);
                    EndWriteAttribute();
                    BeginWriteAttribute("title", "\r\n                        title=\"", 3263, "\"", 3366, 3);
                    WriteAttributeValue("", 3296, VistaPendientes.Encabezado(t), 3296, 30, false);
                    WriteAttributeValue(" ", 3326, "·", 3327, 2, true);
                    WriteAttributeValue(" ", 3328, t.Responsable ?? "Sin responsable", 3329, 37, false);
                    EndWriteAttribute();
                    WriteLiteral(" data-pend-atender ");
                    Write(VistaPendientes.Atributos((t), Model.EsAdministrador));
                    WriteLiteral(">\r\n                    <span class=\"dx-mono\">");
                    Write(t.Rfc);
                    WriteLiteral("</span> ");
                    Write(VistaPendientes.NombreTipo(t.Tipo));
                    WriteLiteral("\r\n                </button>\r\n");
                }
                WriteLiteral("        </li>\r\n");
            }
            WriteLiteral("</ul>\r\n");
            // Uses the same condition as the list filter; the ul is still written when it is
            // empty, and this message follows it.
            if (!C.Dias.Any(d => d.DelMes && d.Pendientes.Count > 0))
            {
                WriteLiteral("    <p class=\"text-muted dx-pend-cal-vacio\">Sin vencimientos este mes.</p>\r\n");
            }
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
