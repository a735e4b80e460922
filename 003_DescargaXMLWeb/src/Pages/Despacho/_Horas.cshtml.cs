/*
 * Renders the hours captured against a pending item. It shows a total formatted by
 * ServicioHoras.Formato, followed by either a per-entry list or a placeholder when there are none.
 * Entries flagged EsMia also get an Edit button, which carries the entry's data in data-hora-*
 * attributes, and a submit button. That submit button posts the entry Id as horaBorrarId to the
 * BorrarHora handler. The partial writes no form of its own, so the delete button submits only
 * when the partial is rendered inside an enclosing form.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Despacho
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
#line (1,2)-(1,28) "Pages/Despacho/_Horas.cshtml"
using DescargaXML.Core.Despacho;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,30) "Pages/Despacho/_Horas.cshtml"
using DescargaXML.Web.Pages;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Razor view typed to HorasDePendiente, which supplies Total and the Capturas list.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Despacho/_Horas.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Despacho__Horas : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<HorasDePendiente>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p class=\"small mb-2\"><strong>Total: ");
            // Write HTML-encodes the formatted total. Entries use the same Formato call below, so
            // the total and the per-entry figures read alike.
            Write(ServicioHoras.Formato(Model.Total));
            WriteLiteral("</strong></p>\r\n");
#nullable restore
#line (5,1)-(6,6) "Pages/Despacho/_Horas.cshtml"
// Capturas is dereferenced for Count, so it must not be null. An empty list shows the "Sin horas
// capturadas." text instead of the list.
if (Model.Capturas.Count == 0) {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <p class=\"small text-muted mb-0\">Sin horas capturadas.</p>\r\n");
#nullable restore
#line (7,1)-(9,6) "Pages/Despacho/_Horas.cshtml"
} else {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <ul class=\"list-unstyled small mb-0\">\r\n");
#nullable restore
#line (9,6)-(18,8) "Pages/Despacho/_Horas.cshtml"
foreach (var hv in Model.Capturas)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <li class=\"d-flex flex-wrap align-items-center gap-2 mb-1\">\r\n                <span class=\"text-muted\">");
#nullable restore
#line (12,43)-(12,68) "Pages/Despacho/_Horas.cshtml"
            // In a .NET custom format, "/" is replaced by the current culture's date separator, so
            // this visible date follows the server culture.
            Write(hv.Fecha.ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line (12,73)-(12,95) "Pages/Despacho/_Horas.cshtml"
            Write(hv.NombreUsuario);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                <strong>");
#nullable restore
#line (13,26)-(13,59) "Pages/Despacho/_Horas.cshtml"
            Write(ServicioHoras.Formato(hv.Horas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n");
#nullable restore
#line (14,13)-(16,31) "Pages/Despacho/_Horas.cshtml"
                // A null Nota writes no span, while an empty string still writes an empty span.
                if (hv.Nota != null) {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span>");
#nullable restore
#line (15,21)-(15,28) "Pages/Despacho/_Horas.cshtml"
                          Write(hv.Nota);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line (15,36)-(16,13) "Pages/Despacho/_Horas.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line (17,17)-(23,25) "Pages/Despacho/_Horas.cshtml"
                // Only entries where EsMia is true get Edit and Delete controls, so other users'
                // captures are shown read-only.
                if (hv.EsMia) {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <button type=\"button\" class=\"btn btn-link btn-sm p-0\" data-hora-editar data-hora-id=\"");
#nullable restore
#line (18,134)-(18,143) "Pages/Despacho/_Horas.cshtml"
                                                                                                               Write(hv.Id);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                            data-hora-fecha=\"");
#nullable restore
#line (19,45)-(19,78) "Pages/Despacho/_Horas.cshtml"
                        // This uses the year-month-day form, which is what an HTML date input
                        // accepts as its value.
                        Write(hv.Fecha.ToString("yyyy-MM-dd"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-hora-horas=\"");
#nullable restore
#line (19,99)-(19,155) "Pages/Despacho/_Horas.cshtml"
                                                                                          // The invariant culture always uses "." as the
                                                                                          // decimal point, so 1.5 hours is written as "1.5"
                                                                                          // and never "1,5", whatever the server culture.
                                                                                          Write(hv.Horas.ToString(System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                            data-hora-nota=\"");
#nullable restore
#line (20,45)-(20,53) "Pages/Despacho/_Horas.cshtml"
                        // A null Nota writes nothing, which leaves the data-hora-nota attribute
                        // empty.
                        Write(hv.Nota);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">Editar</button>\r\n                    <button type=\"submit\" class=\"btn btn-link btn-sm p-0 text-danger\" name=\"horaBorrarId\"");
            BeginWriteAttribute("value", " value=\"", 1166, "\"", 1179, 1);
#nullable restore
#line (21,147)-(21,157) "Pages/Despacho/_Horas.cshtml"
WriteAttributeValue("", 1174, hv.Id, 1174, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // formaction points the submit at the BorrarHora handler of the current page.
            // formnovalidate skips browser validation, so a delete is not blocked by invalid
            // fields elsewhere in the enclosing form.
            WriteLiteral("\r\n                            formaction=\"?handler=BorrarHora\" formnovalidate data-confirmacion=\"¿Borrar esta captura de horas?\">Borrar</button>\r\n");
#nullable restore
#line (23,17)-(24,9) "Pages/Despacho/_Horas.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </li>\r\n");
#nullable restore
#line (25,6)-(26,3) "Pages/Despacho/_Horas.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </ul>\r\n");
#nullable restore
#line (27,2)-(28,3) "Pages/Despacho/_Horas.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The injected helper properties are assigned by the view activator before rendering. The
        /// default! initializers exist only for nullable analysis.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<HorasDePendiente> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
