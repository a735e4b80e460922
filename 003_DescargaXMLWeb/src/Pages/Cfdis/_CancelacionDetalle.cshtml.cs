/*
 * Renders the "Cancelación y sustitución" section of a CFDI detail view from `Model.Cancelacion`,
 * writing markup in page order into the page output. The section appears only when cancellation
 * data exists and the CFDI is cancelled or replaces other CFDIs. Inside a definition list it adds,
 * each under its own condition, the cancellation date, the reason, the CFDIs that replace this one
 * and the CFDIs this one replaces. Replacements whose `Id` is known become buttons that carry that
 * `Id` in `data-detalle-cfdi`; the others show only their UUID.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Cfdis
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    /// <summary>
    /// Ties this page class to the "/Pages/Cfdis/_CancelacionDetalle.cshtml" identifier, so it is
    /// found under that path.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Cfdis/_CancelacionDetalle.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Cfdis__CancelacionDetalle : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DetalleCfdiModelo>
    {
        /// <summary>
        /// Razor fills these `RazorInject` helpers when it activates the page, before
        /// `ExecuteAsync` runs. The `default!` initialiser only marks them as set later.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DetalleCfdiModelo> Html { get; private set; } = default!;
        #pragma warning disable 1998
        /// <summary>
        /// Never awaits: it writes each fragment in sequence, and the opening and closing tags have
        /// to stay in matching branches.
        /// </summary>
        public override async Task ExecuteAsync()
        {
#nullable restore
#line 1 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
 // Pestaña Cancelación: datos de DetalleCfdiModelo.Cancelacion.

var cancelacion = Model.Cancelacion;
// Example: with `Cancelado` false and an empty `SustituyeA`, nothing is written, even when
// `SustituidoPor` has entries. With `Cancelado` false and one `SustituyeA` entry, the section
// shows without a cancellation row.
if (cancelacion is not null && (Model.Cancelado || cancelacion.Sustitucion.SustituyeA.Count > 0))
{

#line default
#line hidden
#nullable disable
            // The `<section>` and `<dl>` opened here close at the end of this same branch, so each
            // row below must stay inside it.
            WriteLiteral("    <section class=\"mb-3\">\r\n        <h3 class=\"h6\">Cancelación y sustitución</h3>\r\n        <dl class=\"row mb-0\">\r\n");
#nullable restore
#line 9 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                // The date row depends on `Model.Cancelado`, not on whether `Fecha` is null, so a
                // cancelled CFDI always gets this row.
                if (Model.Cancelado)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Cancelación</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 11 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                                           // A null `Fecha` shows the text "Sin fecha
                                                                           // registrada" in its place. `Write` HTML-encodes the
                                                                           // value, while `WriteLiteral` output goes out as
                                                                           // written.
                                                                           Write(cancelacion.Fecha ?? "Sin fecha registrada");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 12 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                 // The reason row is left out entirely when `Motivo` is null. It is not replaced
                 // by placeholder text.
                 if (cancelacion.Motivo is not null)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Motivo</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 15 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                              Write(cancelacion.Motivo);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 16 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                 // This "Sustituido por" row is written only when the list is non-empty and the
                 // outer condition already let the section through.
                 if (cancelacion.Sustitucion.SustituidoPor.Count > 0)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Sustituido por</dt>\r\n                <dd class=\"col-sm-9\">\r\n");
#nullable restore
#line 20 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                     foreach (var reemplazo in cancelacion.Sustitucion.SustituidoPor)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div><button type=\"button\" class=\"btn btn-link p-0 dx-mono\" data-detalle-cfdi=\"");
#nullable restore
#line 21 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                                                                                                                            // The button's `data-detalle-cfdi` attribute holds
                                                                                                                                                            // the replacing CFDI's `Id`, and its visible label
                                                                                                                                                            // is that CFDI's UUID.
                                                                                                                                                            Write(reemplazo.Id);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 21 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                                                                                                                                         Write(reemplazo.Uuid);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button></div>\r\n");
#nullable restore
#line 22 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </dd>\r\n");
#nullable restore
#line 24 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 25 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                 // This is the same count the outer condition checks, so a non-cancelled CFDI
                 // reaching this point always has at least one entry here.
                 if (cancelacion.Sustitucion.SustituyeA.Count > 0)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Sustituye a</dt>\r\n                <dd class=\"col-sm-9\">\r\n");
#nullable restore
#line 28 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                     foreach (var sustituido in cancelacion.Sustitucion.SustituyeA)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div>\r\n");
#nullable restore
#line 30 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                         // `Id` is a nullable int. Only entries with a value get a clickable
                         // button carrying that `Id`.
                         if (sustituido.Id is int sustituidoId)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <button type=\"button\" class=\"btn btn-link p-0 dx-mono\" data-detalle-cfdi=\"");
#nullable restore
#line 32 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                                                                                   Write(sustituidoId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 32 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                                                                                                                  Write(sustituido.Uuid);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n");
#nullable restore
#line 33 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <code>");
#nullable restore
#line 36 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                                 // With no `Id`, the UUID is shown as plain `<code>` text, and the
                                 // entry has no `data-detalle-cfdi` link.
                                 Write(sustituido.Uuid);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code>\r\n");
#nullable restore
#line 37 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </div>\r\n");
#nullable restore
#line 39 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </dd>\r\n");
#nullable restore
#line 41 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
                }

#line default
#line hidden
#nullable disable
            // Closes the `<dl>` and `<section>` opened at the top of the branch. Nothing is
            // written for this part of the page when the outer condition fails.
            WriteLiteral("        </dl>\r\n    </section>\r\n");
#nullable restore
#line 44 "/Pages/Cfdis/_CancelacionDetalle.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
