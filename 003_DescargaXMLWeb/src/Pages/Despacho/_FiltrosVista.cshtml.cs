/*
 * Writes hidden form inputs that carry the current filter state of a PaginaPendientesModel page,
 * so a form containing this partial resubmits the same filters. ViewData["Omitir"] holds a
 * space-separated list of keys whose inputs are suppressed, which lets the host form supply those
 * fields itself with visible controls. Each block tests a model value and, in most cases, the omit
 * list, then writes an input whose name is the bound parameter. The Tipos, Mes, Prioritarios,
 * VenceEl and Alcance inputs ignore the omit list, and Alcance is written unconditionally.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Despacho
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
#line (1,2)-(1,60) "Pages/Despacho/_FiltrosVista.cshtml"
using DescargaXML.Core.Pendientes;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,34) "Pages/Despacho/_FiltrosVista.cshtml"
using DescargaXML.Web.Pages.Despacho;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Razor view typed to PaginaPendientesModel. Every value it writes comes from Model
    /// properties, from ViewData, or from the static helpers TextoVence and TextoEstado.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Despacho/_FiltrosVista.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Despacho__FiltrosVista : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PaginaPendientesModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the markup in source order with no awaits, so the async method completes
        /// synchronously. Warning 1998 is suppressed around it for that reason.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (4,2)-(5,3) "Pages/Despacho/_FiltrosVista.cshtml"

    // A missing or non-string ViewData["Omitir"] becomes an empty string, so nothing is omitted.
    // RemoveEmptyEntries stops repeated spaces from producing empty keys, so "Periodo  Estados"
    // yields just the two keys Periodo and Estados.
    var omitir = (ViewData["Omitir"] as string ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Matching is an exact, case-sensitive string comparison. For example, "periodo" in the omit
    // list does not suppress the Periodo block.
    bool Omit(string nombre) => Array.IndexOf(omitir, nombre) >= 0;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,2)-(8,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Desde and Hasta share the single key "Periodo", so omitting it drops both. Their values are the
// text forms held on Model.Filtro.
if (!Omit("Periodo")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("<input type=\"hidden\" name=\"Desde\"");
            BeginWriteAttribute("value", " value=\"", 709, "\"", 741, 1);
#nullable restore
#line (9,63)-(9,87) "Pages/Despacho/_FiltrosVista.cshtml"
// The final false marks the value as non-literal, so it is HTML-encoded before it is written into
// the attribute.
WriteAttributeValue("", 717, Model.Filtro.DesdeTexto, 717, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n<input type=\"hidden\" name=\"Hasta\"");
            BeginWriteAttribute("value", " value=\"", 780, "\"", 812, 1);
#nullable restore
#line (10,63)-(10,87) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 788, Model.Filtro.HastaTexto, 788, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (11,2)-(12,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (13,2)-(14,3) "Pages/Despacho/_FiltrosVista.cshtml"
// The flag is written whether it is true or false, so an explicit false survives the round trip
// instead of falling back to whatever default the page uses.
if (!Omit("VerPospuestos")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("<input type=\"hidden\" name=\"VerPospuestos\"");
            BeginWriteAttribute("value", " value=\"", 896, "\"", 954, 1);
#nullable restore
#line (15,68)-(15,114) "Pages/Despacho/_FiltrosVista.cshtml"
// bool.ToString gives "True" or "False", and lowercasing turns these into "true" or "false".
WriteAttributeValue("", 904, Model.VerPospuestos.ToString().ToLowerInvariant(), 904, 50, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (16,2)-(17,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (18,2)-(19,3) "Pages/Despacho/_FiltrosVista.cshtml"
if (!Omit("VerResueltos")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("<input type=\"hidden\" name=\"VerResueltos\"");
            BeginWriteAttribute("value", " value=\"", 1036, "\"", 1093, 1);
#nullable restore
#line (20,67)-(20,112) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1044, Model.VerResueltos.ToString().ToLowerInvariant(), 1044, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (21,2)-(22,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (23,2)-(26,6) "Pages/Despacho/_FiltrosVista.cshtml"
// Writes one input per entry, all named Tipos, so model binding rebuilds the collection. An empty
// Tipos writes nothing, and there is no omit check here.
foreach (var t in Model.Tipos)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Tipos\"");
            BeginWriteAttribute("value", " value=\"", 1175, "\"", 1185, 1);
#nullable restore
#line (27,59)-(27,61) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1183, t, 1183, 2, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (28,2)-(29,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (30,2)-(31,3) "Pages/Despacho/_FiltrosVista.cshtml"
// The property pattern matches only a non-null Severidad and binds its value to sev. A null
// Severidad writes no input at all.
if (Model.Severidad is { } sev && !Omit("Severidad")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Severidad\"");
            BeginWriteAttribute("value", " value=\"", 1295, "\"", 1307, 1);
#nullable restore
#line (32,64)-(32,67) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1303, sev, 1303, 4, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (33,2)-(34,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (35,2)-(36,3) "Pages/Despacho/_FiltrosVista.cshtml"
// A null or empty Vista writes no input, so the receiving page sees the parameter as absent rather
// than empty.
if (!string.IsNullOrEmpty(Model.Vista) && !Omit("Vista")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Vista\"");
            BeginWriteAttribute("value", " value=\"", 1417, "\"", 1437, 1);
#nullable restore
#line (37,63)-(37,72) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1425, Model.Vista, 1425, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (38,2)-(39,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (40,2)-(41,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Mes is not checked against the omit list, so it is carried whenever it is non-empty.
if (!string.IsNullOrEmpty(Model.Mes)) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Mes\"");
            BeginWriteAttribute("value", " value=\"", 1524, "\"", 1542, 1);
#nullable restore
#line (42,60)-(42,70) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1532, Model.Mes, 1532, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (43,2)-(44,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (45,2)-(46,3) "Pages/Despacho/_FiltrosVista.cshtml"
if (!string.IsNullOrEmpty(Model.Responsable) && !Omit("Responsable")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Responsable\"");
            BeginWriteAttribute("value", " value=\"", 1670, "\"", 1696, 1);
#nullable restore
#line (47,67)-(47,85) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1678, Model.Responsable, 1678, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (48,2)-(49,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (50,2)-(52,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Vencidos uses the same omit key "Vence" as VenceExplicito below, so omitting "Vence" drops both.
// A false Vencidos writes nothing rather than "false".
if (Model.Vencidos && !Omit("Vence")) {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Vencidos\" value=\"true\" />\r\n");
#nullable restore
#line (53,2)-(55,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (56,2)-(58,6) "Pages/Despacho/_FiltrosVista.cshtml"
// Written only when VenceExplicito is non-null. TextoVence turns the value into the text form the
// page reads back.
if (Model.VenceExplicito is { } venceNombre && !Omit("Vence")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Vence\"");
            BeginWriteAttribute("value", " value=\"", 1917, "\"", 2003, 1);
#nullable restore
#line (59,62)-(59,136) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 1925, PaginaPendientesModel.TextoVence(venceNombre), 1925, 78, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (60,2)-(61,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (62,2)-(66,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Each chosen state is converted by TextoEstado and written under the repeated name Estados. An
// empty EstadosElegidos writes nothing.
if (!Omit("Estados")) {
    
#line default
#line hidden
#nullable disable
#nullable restore
#line (63,5)-(65,7) "Pages/Despacho/_FiltrosVista.cshtml"
foreach (var e in Model.EstadosElegidos)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <input type=\"hidden\" name=\"Estados\"");
            BeginWriteAttribute("value", " value=\"", 2141, "\"", 2222, 1);
#nullable restore
#line (66,39)-(66,115) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 2149, PaginaPendientesModel.TextoEstado(e), 2149, 73, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (67,6)-(68,7) "Pages/Despacho/_FiltrosVista.cshtml"
    }
#line default
#line hidden
#nullable disable
#nullable restore
#line (68,5)-(69,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (70,2)-(71,3) "Pages/Despacho/_FiltrosVista.cshtml"
// A null or empty search text writes no input.
if (!string.IsNullOrEmpty(Model.Buscar) && !Omit("Buscar")) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Buscar\"");
            BeginWriteAttribute("value", " value=\"", 2342, "\"", 2363, 1);
#nullable restore
#line (72,64)-(72,77) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 2350, Model.Buscar, 2350, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (73,2)-(74,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (75,2)-(77,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Prioritarios has no omit key, and a false value writes nothing.
if (Model.Prioritarios) {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Prioritarios\" value=\"true\" />\r\n");
#nullable restore
#line (78,2)-(80,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (81,2)-(83,3) "Pages/Despacho/_FiltrosVista.cshtml"
// The sort column is carried only when OrdenExplicito is set. Otherwise the receiving page applies
// its own default order.
if (Model.OrdenExplicito && !Omit("Orden")) {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Orden\"");
            BeginWriteAttribute("value", " value=\"", 2553, "\"", 2582, 1);
#nullable restore
#line (84,58)-(84,79) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 2561, Model.OrdenParametro, 2561, 21, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (85,2)-(87,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (88,2)-(90,3) "Pages/Despacho/_FiltrosVista.cshtml"
// Dir shares the "Orden" omit key with the column. Only descending is written, so its absence
// means ascending.
if (Model.Descendente && !Omit("Orden")) {
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"Dir\" value=\"desc\" />\r\n");
#nullable restore
#line (91,2)-(93,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
            // Alcance is written on every render with no condition and no omit key.
            WriteLiteral("<input type=\"hidden\" name=\"Alcance\"");
            BeginWriteAttribute("value", " value=\"", 2729, "\"", 2757, 1);
#nullable restore
#line (94,67)-(94,86) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 2737, Model.AlcanceActual, 2737, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (95,2)-(97,6) "Pages/Despacho/_FiltrosVista.cshtml"
// Written only when VenceEl has a value. The format gives a four-digit year, then a two-digit
// month and day separated by hyphens, and a hyphen is not a culture-dependent separator.
if (Model.VenceEl is { } porFecha) {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <input type=\"hidden\" name=\"VenceEl\"");
            BeginWriteAttribute("value", " value=\"", 2839, "\"", 2876, 1);
#nullable restore
#line (98,63)-(98,106) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 2847, porFecha.ToString("yyyy-MM-dd"), 2847, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (99,2)-(100,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (101,2)-(105,3) "Pages/Despacho/_FiltrosVista.cshtml"
// The company ids come from ViewData, not from the model. The block runs only when that entry is
// an IEnumerable<int>, such as an int array or a List<int>. A missing entry or one of another type
// writes nothing. The omit key is "Empresas", which differs from the field name EmpresaIds.
if (ViewData["EmpresaIds"] is IEnumerable<int> empresasOcultas && !Omit("Empresas")) {

    
#line default
#line hidden
#nullable disable
#nullable restore
#line (103,6)-(105,8) "Pages/Despacho/_FiltrosVista.cshtml"
foreach (var empresaOcultaId in empresasOcultas)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <input type=\"hidden\" name=\"EmpresaIds\"");
            BeginWriteAttribute("value", " value=\"", 3059, "\"", 3069, 1);
#nullable restore
#line (104,45)-(104,61) "Pages/Despacho/_FiltrosVista.cshtml"
WriteAttributeValue("", 3067, empresaOcultaId, 3067, 2, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line (105,6)-(106,7) "Pages/Despacho/_FiltrosVista.cshtml"
    }
#line default
#line hidden
#nullable disable
#nullable restore
#line (106,5)-(107,3) "Pages/Despacho/_FiltrosVista.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The injected helper properties are assigned by the view activator before ExecuteAsync
        /// runs. The default! initializers only silence nullable warnings until that assignment
        /// happens.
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
        public IHtmlHelper<PaginaPendientesModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
