/*
 * Renders the detail panel for one CFDI held in a DetalleCfdiModelo as HTML. It starts by checking
 * the model. If an error is set or no parsed Cfdi is present, it shows the _CancelacionDetalle
 * partial and a message, then stops. Otherwise it writes fixed sections for the header, issuer and
 * receiver, payment terms, concept lines and taxes, and then optional sections for the fuel
 * statement, totals, related CFDIs, payment complement and payroll, each chosen by null or count
 * checks. It ends with PDF and XML links to the /Cfdis/Index page handlers. The static helpers at
 * the bottom turn nullable amounts, dates and catalogue codes into display text, using an empty
 * string for anything missing. Every tag-helper block follows the same order through the shared
 * execution context: Begin a scope, create the helper, set its properties, run it, write its
 * output, then End the scope.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Cfdis
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
using DescargaXML.Core.Cfdi;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
using DescargaXML.Web.Pages.Cfdis;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
using DescargaXML.Core.Reportes;

#line default
#line hidden
#nullable disable
#nullable disable
    /// <summary>
    /// The Identifier metadata ties this class to the view path /Pages/Cfdis/_DetalleCfdi.cshtml,
    /// which is how a lookup of the partial by that path reaches it. The generic argument makes
    /// Model a DetalleCfdiModelo, so every Model access below is typed without casts.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Cfdis/_DetalleCfdi.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Cfdis__DetalleCfdi : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DetalleCfdiModelo>
    #nullable restore
    {
        #line hidden
        /// <summary>
        /// The view activator fills this in through the RazorInject attribute before ExecuteAsync
        /// runs. The private setter keeps the page from replacing it afterwards.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// The activator injects this the same way. It is available to the markup for building
        /// URLs, but the links at the end are built by the anchor tag helper instead.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        /// <summary>
        /// The activator injects this like the other RazorInject properties. It exposes
        /// view-component invocation to the markup.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        /// <summary>
        /// The activator injects this like the other RazorInject properties. It exposes JSON
        /// serialization helpers to the markup.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// This is the typed HTML helper, bound to DetalleCfdiModelo so that its expressions match
        /// the page's Model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DetalleCfdiModelo> Html { get; private set; }
        /// <summary>
        /// This field holds the context of the tag helper currently being rendered. Each Begin call
        /// replaces it and each matching End call puts back the outer one, so Begin and End must
        /// stay paired or later blocks would write into the wrong context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner is created per page instance and reused for every tag-helper block. It
        /// executes whatever helpers were added to the context passed to RunAsync.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// This buffer receives the text captured between BeginWriteTagHelperAttribute and
        /// EndWriteTagHelperAttribute. Both action links use it for their asp-route-id value, and
        /// each capture overwrites it.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// This is the backing store for the lazily built scope manager. It stays null until the
        /// first tag-helper block asks for the manager.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The getter builds the scope manager on first access and returns the same one after that.
        /// That way a page that exits early creates it only when a tag helper actually renders.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            // The first read creates the manager. Every later read returns the cached instance.
            get
            {
                // A null check stands in for "not yet created". Nothing in this class ever resets
                // the field.
                if (__backed__tagHelperScopeManager == null)
                {
                    // The start and end writing-scope callbacks let the manager route any child
                    // content of a helper into its own buffer instead of straight into the page
                    // output.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                // Each Begin and End call in ExecuteAsync goes through this single instance, so
                // the context stack it keeps covers the whole render.
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// This one field is reused by both _CancelacionDetalle partial blocks. Each block creates
        /// a fresh helper with CreateTagHelper and overwrites the reference before setting Name and
        /// Model.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        /// <summary>
        /// This field is shared by the PDF and XML links. The second block replaces the first
        /// helper instance, which has already finished rendering by then.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// This method writes the whole panel in document order. The order of the Write and
        /// WriteLiteral calls is the order of the HTML, so moving a call moves that markup. The one
        /// early return covers the error case. After it, every section except the action links
        /// depends on Model.Cfdi being non-null.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 5 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // This guard is the only place that checks Model.Cfdi. If Error is "x" and Cfdi is set, the error
 // branch still wins. If Error is null and Cfdi is null, the default not-found message is shown.
 if (Model.Error != null || Model.Cfdi is null)
{

#line default
#line hidden
#nullable disable
            // The literal indentation puts the partial tag in the same spot it has in the markup,
            // so the HTML keeps its layout.
            WriteLiteral("    ");
            // This opens a self-closing partial tag. The body lambda is empty because the partial
            // produces all of its own content. The string argument names this tag-helper
            // occurrence and is used as given.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "f2818618007f91ff24d872fb005aa656af5f85acb68b75c03e59e49f626a28815813", async() => {
            }
            );
            // A new PartialTagHelper is created for this occurrence, and the shared field is
            // pointed at it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            // The helper has to be added to the context before RunAsync, or the runner would not
            // execute it.
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            // The partial's name comes from the static attribute, which is _CancelacionDetalle.
            // The same attribute object is reused by the second partial block.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            // Registering the attribute on the context keeps it in the tag's attribute list next
            // to the Name value that was already assigned.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The whole DetalleCfdiModelo is handed to the partial unchanged, so it sees the same
            // Error, Cfdi and Cancelado values as this page.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)Model;
            // The model is also recorded as the model attribute, quoted with double quotes, so the
            // context's attribute list matches the properties set on the helper.
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Running the helper lets PartialTagHelper find the partial view and write it into the
            // helper's output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the helper left the content untouched, the body lambda is rendered instead. Here
            // that body is empty.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                // This runs the empty body delegate and sets its result as the content.
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // This writes the finished partial output into the page at the current position.
            Write(__tagHelperExecutionContext.Output);
            // End closes the scope opened by Begin and brings back the previous context. Leaving
            // it out would unbalance the manager's stack.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The message goes into an element styled as an empty-state card. Its closing tag is
            // written right after the message.
            WriteLiteral("\r\n    <div class=\"dx-card dx-empty\">");
#nullable restore
#line 8 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // Write HTML-encodes the string. Error text takes precedence, and the
                             // Spanish fallback appears only when Error is null, which here means
                             // Cfdi was missing.
                             Write(Model.Error ?? "No se encontró el CFDI o su XML.");

#line default
#line hidden
#nullable disable
            // This closes the message card before the early return, so the fragment stays well
            // formed.
            WriteLiteral("</div>\r\n");
#nullable restore
#line 9 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
    // Rendering stops here. Neither the detail sections nor the PDF and XML links are written for
    // a model that has an error or no CFDI.
    return;
}

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
  
    // From here on, c is non-null because of the guard above. Every section below reads through
    // this alias instead of going back to Model.Cfdi.
    var c = Model.Cfdi;

#line default
#line hidden
#nullable disable
            // This opens the header section as a Bootstrap description list, with labels three
            // columns wide and values nine.
            WriteLiteral("<section class=\"mb-3\">\r\n    <h3 class=\"h6\">Encabezado</h3>\r\n    <dl class=\"row mb-0\">\r\n        <dt class=\"col-sm-3\">Tipo</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 16 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                      // The voucher-type code is not shown raw. The SAT
                                                      // catalogue turns it into display text.
                                                      Write(CatalogoSat.DescribirTipoComprobante(c.TipoComprobante));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Serie y folio</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 17 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The series and folio are joined by SerieFolio. For
                                                                // example, "A" and "123" give "A-123", while null
                                                                // and "123" give just "123".
                                                                Write(SerieFolio(c.Serie, c.Folio));

#line default
#line hidden
#nullable disable
            // The UUID goes in a code element so it displays in a monospaced font.
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">UUID</dt><dd class=\"col-sm-9\"><code>");
#nullable restore
#line 18 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                            // Timbre is read without a null check, so a parsed
                                                            // Cfdi reaching this point is expected to carry a
                                                            // stamp object.
                                                            Write(c.Timbre.Uuid);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></dd>\r\n        <dt class=\"col-sm-3\">Fecha</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 19 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // F prints the date as yyyy-MM-dd with the invariant
                                                         // culture, so the output does not depend on the
                                                         // server's culture. A null date prints nothing.
                                                         Write(F( c.Fecha));

#line default
#line hidden
            // The version label is followed by the raw version string taken from the CFDI.
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Versión</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 20 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The version is written as given, with encoding but
                                                         // no formatting.
                                                         Write(c.Version);

#line default
#line hidden
            // The status value is a span whose class attribute is built from parts in the next few
            // calls.
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Estatus</dt>\r\n        <dd class=\"col-sm-9\"><span");
            // BeginWriteAttribute starts a class attribute with two values. The numeric arguments
            // are positions that the runtime uses to match the attribute to the markup, and they
            // are left as given.
            BeginWriteAttribute("class", " class=\"", 1754, "\"", 1827, 2);
            // The first value is the fixed dx-estado class. Its final argument marks it as a
            // literal.
            WriteAttributeValue("", 1762, "dx-estado", 1762, 9, true);
#nullable restore
#line 22 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
// The second value is separated by a space and chosen by Cancelado. A cancelled CFDI gets
// dx-estado-error and a valid one gets dx-estado-ok.
WriteAttributeValue(" ", 1771, Model.Cancelado ? "dx-estado-error" : "dx-estado-ok", 1772, 55, false);

#line default
#line hidden
#nullable disable
            // This closes the class attribute. If no values had been written, the attribute would
            // be left out entirely.
            EndWriteAttribute();
            // This closes the opening span tag so that the status text follows inside it.
            WriteLiteral(">");
#nullable restore
#line 22 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                                   // The same Cancelado flag that picked the CSS class
                                                                                                                   // picks the text, so the colour and the word always
                                                                                                                   // agree.
                                                                                                                   Write(Model.Cancelado ? "Cancelado" : "Vigente");

#line default
#line hidden
#nullable disable
            // This closes the status span, the description list and the header section before the
            // second partial.
            WriteLiteral("</span></dd>\r\n    </dl>\r\n</section>\r\n\r\n");
            // The same _CancelacionDetalle partial is rendered again, this time after the header,
            // because the detail path also has to show it. It uses its own occurrence string.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "f2818618007f91ff24d872fb005aa656af5f85acb68b75c03e59e49f626a288111062", async() => {
            }
            );
            // A fresh PartialTagHelper is created. It replaces the one that was used in the error
            // branch.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            // Name and attribute come from the same static _CancelacionDetalle attribute that the
            // error branch uses.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // As in the error branch, the partial receives the full model, not just c.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)Model;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // The empty body is rendered only if the partial did not set the content itself.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // This restores the outer context, which leaves the stack as it was before the block
            // started.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The issuer and receiver appear side by side in two medium-width columns.
            WriteLiteral(@"

<section class=""mb-3"">
    <h3 class=""h6"">Emisor y receptor</h3>
    <div class=""row"">
        <div class=""col-md-6"">
            <strong>Emisor</strong><br />
            <span class=""dx-mono"">");
#nullable restore
#line 35 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // The issuer's RFC is shown in the monospaced dx-mono style.
                             Write(c.RfcEmisor);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><br />\r\n            ");
#nullable restore
#line 36 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
       // The issuer name is written as given, with HTML encoding applied by Write.
       Write(c.NombreEmisor);

#line default
#line hidden
#nullable disable
            WriteLiteral("<br />\r\n            ");
#nullable restore
#line 37 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
       // Cat looks up the fiscal-regime code in the CfdiCatalogo RegimenFiscal table. A missing
       // code or a code that is not in the table prints an empty string, not the raw code.
       Write(Cat(CatalogoCfdi.RegimenFiscal, c.RegimenFiscalEmisor));

#line default
#line hidden
            WriteLiteral(@"
        </div>
        <div class=""col-md-6"">
            <strong>Receptor</strong><br />
            <span class=""dx-mono"">");
#nullable restore
#line 41 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // The receiver's RFC uses the same monospaced style as the issuer's.
                             Write(c.RfcReceptor);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><br />\r\n            ");
#nullable restore
#line 42 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
       // The receiver name is written as given, with HTML encoding applied by Write.
       Write(c.NombreReceptor);

#line default
#line hidden
#nullable disable
            WriteLiteral("<br />\r\n            ");
#nullable restore
#line 43 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
       // The receiver's regime is resolved the same way as the issuer's, so an unknown code is
       // also blank.
       Write(Cat(CatalogoCfdi.RegimenFiscal, c.RegimenFiscalReceptor));

#line default
#line hidden
            // The CFDI-use line is added only in the receiver column, under the regime.
            WriteLiteral("<br />\r\n            Uso del CFDI: ");
#nullable restore
#line 44 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                     // The CFDI-use code is described by CatalogoSat. That is a different
                     // catalogue class from the one Cat uses.
                     Write(CatalogoSat.DescribirUsoCfdi(c.UsoCfdi));

#line default
#line hidden
            // This closes both columns and opens the payment section, with the same three-and-nine
            // column layout.
            WriteLiteral(@"
        </div>
    </div>
</section>

<section class=""mb-3"">
    <h3 class=""h6"">Pago</h3>
    <dl class=""row mb-0"">
        <dt class=""col-sm-3"">Método de pago</dt><dd class=""col-sm-9"">");
#nullable restore
#line 50 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                               // The payment method is described through
                                                               // CatalogoSat, not shown as a code.
                                                               Write(CatalogoSat.DescribirMetodoPago(c.MetodoPago));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Forma de pago</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 51 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                              // The payment form is described through CatalogoSat
                                                              // as well.
                                                              Write(CatalogoSat.DescribirFormaPago(c.FormaPago));

#line default
#line hidden
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Moneda</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 52 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The currency code is written as given.
                                                         Write(c.Moneda);

#line default
#line hidden
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Tipo de cambio</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 53 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The exchange rate is written without M. It
                                                                // therefore does not get the N2 invariant formatting
                                                                // that the amounts get, and it uses the value's own
                                                                // string conversion.
                                                                Write(c.TipoCambio);

#line default
#line hidden
            WriteLiteral("</dd>\r\n        <dt class=\"col-sm-3\">Condiciones</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 54 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                             // The payment-terms text is written as given, and an
                                                             // absent value prints nothing.
                                                             Write(c.CondicionesDePago);

#line default
#line hidden
            // The concepts table has five columns, with the two amount columns right-aligned.
            WriteLiteral(@"</dd>
    </dl>
</section>

<section class=""mb-3"">
    <h3 class=""h6"">Conceptos</h3>
    <div class=""dx-table-wrap"">
        <table class=""table table-sm"">
            <thead><tr><th>Cantidad</th><th>Clave</th><th>Descripción</th><th class=""text-end"">Valor unitario</th><th class=""text-end"">Importe</th></tr></thead>
            <tbody>
");
#nullable restore
#line 62 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // Each concept becomes one row. An empty list leaves the header with an empty
                 // body. Conceptos has no null check, so a parsed CFDI is expected to supply it.
                 foreach (var k in c.Conceptos)
                {

#line default
#line hidden
#nullable disable
            // This starts the row and the quantity cell.
            WriteLiteral("                    <tr>\r\n                        <td>");
#nullable restore
#line 64 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                       // The quantity uses N2 with the invariant culture. For example, 1234.5
                       // becomes "1,234.50", with a comma for thousands and a point for decimals
                       // whatever the server culture is.
                       Write(k.Cantidad.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                        <td>");
#nullable restore
#line 65 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                       // The product or service code is written raw, without a catalogue lookup.
                       Write(k.ClaveProdServ);

#line default
#line hidden
#nullable disable
            // The description cell uses the dx-c-texto class, and the text starts on its own
            // indented line.
            WriteLiteral(
                "</td>\r\n                        <td class=\"dx-c-texto\">\r\n                            " +
                "");
#nullable restore
#line 67 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                       // The description is written with encoding, so any markup in the XML
                       // appears as text.
                       Write(k.Descripcion);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 68 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // The property-account line appears only when the list exists and has
                             // entries. For example, accounts "A1" and "B2" show as "Cuenta
                             // predial: A1, B2".
                             if (k.CuentasPrediales is not null && k.CuentasPrediales.Count > 0)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <div class=\"text-muted small\">Cuenta predial: ");
#nullable restore
#line 70 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                        // string.Join puts a comma and a space between the
                                                                        // accounts, with nothing before the first or after
                                                                        // the last.
                                                                        Write(string.Join(", ", k.CuentasPrediales));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 71 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                            }

#line default
#line hidden
#nullable disable
            // This closes the description cell, which includes any property-account line, and
            // opens the unit-value cell.
            WriteLiteral("                        </td>\r\n                        <td class=\"text-end\">");
#nullable restore
#line 73 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                        // M prints the unit value with two decimals in the
                                        // invariant culture, or an empty cell when the value is
                                        // null.
                                        Write(M( k.ValorUnitario));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                        <td class=\"text-end\">");
#nullable restore
#line 74 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                        // The line amount uses the same M formatting, so the two
                                        // amount columns line up.
                                        Write(M( k.Importe));

#line default
#line hidden
#nullable disable
            // This closes the row after the amount cell. The loop then either adds another row or
            // finishes.
            WriteLiteral("</td>\r\n                    </tr>\r\n");
#nullable restore
#line 76 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
            // This closes the concepts table before the optional taxes section.
            WriteLiteral(@"            </tbody>
        </table>
    </div>
</section>

");
#nullable restore
#line 81 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The taxes section appears only when at least one tax row exists. Impuestos is counted directly,
 // so it must not be null.
 if (c.Impuestos.Count > 0)
{

#line default
#line hidden
#nullable disable
            // The taxes table has four columns. The rate and the amount are right-aligned.
            WriteLiteral(@"    <section class=""mb-3"">
        <h3 class=""h6"">Impuestos</h3>
        <div class=""dx-table-wrap"">
            <table class=""table table-sm"">
                <thead><tr><th>Tipo</th><th>Impuesto</th><th class=""text-end"">Tasa o cuota</th><th class=""text-end"">Importe</th></tr></thead>
                <tbody>
");
#nullable restore
#line 87 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                     // Each tax entry becomes one row, in the list's order.
                     foreach (var imp in c.Impuestos)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <tr>\r\n                            <td>");
#nullable restore
#line 89 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                           // The tax type is written raw.
                           Write(imp.Tipo);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            <td>");
#nullable restore
#line 90 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                           // The tax code goes through the CfdiCatalogo Impuesto table. An unknown
                           // code gives a blank cell.
                           Write(Cat(CatalogoCfdi.Impuesto, imp.Impuesto));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            <td class=\"text-end\">");
#nullable restore
#line 91 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The rate uses up to six decimals with trailing zeros
                                            // dropped. For example, 0.160000 prints as "0.16" and
                                            // 0.265 as "0.265". A null rate makes the
                                            // null-conditional return null, and nothing is
                                            // written.
                                            Write(imp.TasaOCuota?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            <td class=\"text-end\">");
#nullable restore
#line 92 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The tax amount is formatted by M, as the other
                                            // amounts are.
                                            Write(M( imp.Importe));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                        </tr>\r\n");
#nullable restore
#line 94 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // This closes the taxes table and its section. They are written only inside the count
            // check.
            WriteLiteral("                </tbody>\r\n            </table>\r\n        </div>\r\n    </section>\r\n");
#nullable restore
#line 98 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 100 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The fuel-statement section appears only when Combustible holds an EstadoCuentaCombustible. A
 // null value skips it entirely.
 if (c.Combustible is EstadoCuentaCombustible combustible)
{

#line default
#line hidden
#nullable disable
            // This opens the fuel section with a description list. Its first row is the number of
            // consumptions.
            WriteLiteral("    <section class=\"mb-3\">\r\n        <h3 class=\"h6\">Estado de cuenta de combustible</h3>\r\n        <dl class=\"row mb-0\">\r\n            <dt class=\"col-sm-3\">Consumos</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 104 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                             // The consumption count is written as given.
                                                             Write(combustible.NumeroConsumos);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Subtotal</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 105 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                              // The fuel subtotal is formatted by M.
                                                              Write(M( combustible.Subtotal));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">IVA</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 106 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The VAT amount of the fuel statement is formatted
                                                         // by M.
                                                         Write(M( combustible.Iva));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 107 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
             // The IEPS row appears whenever total transfers differ from VAT. For example,
             // SumaTraslados 180 and Iva 160 give 20, so the row is shown. Equal values give zero
             // and hide it. A negative difference is also shown.
             if (combustible.SumaTraslados - combustible.Iva != 0m)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">IEPS</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 109 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                              // The difference is computed again here rather than
                                                              // stored. For example, 180 minus 160 prints as
                                                              // "20.00".
                                                              Write(M( combustible.SumaTraslados - combustible.Iva));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 110 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
            }

#line default
#line hidden
#nullable disable
            // The total row comes after the optional IEPS row, whether or not IEPS was shown.
            WriteLiteral("            <dt class=\"col-sm-3\">Total</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 111 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                            // The fuel total is written from the statement's own
                                                            // Total, not computed from the rows above it.
                                                            Write(M( combustible.Total));

#line default
#line hidden
#nullable disable
            // This note says the amounts are already included elsewhere, and the per-station
            // detail is left to the PDF.
            WriteLiteral(@"</dd>
        </dl>
        <p class=""dx-sub mb-0"">Estos importes ya están sumados al CFDI en el Historial, el IVA y la DIOT; el detalle por estación está en el PDF.</p>
");
#nullable restore
#line 113 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
         // The warning appears only when Cuadra is false, which means the consumption detail and
         // the declared totals disagree.
         if (!combustible.Cuadra)
        {

#line default
#line hidden
#nullable disable
            // The warning text states that the declared totals were the ones used.
            WriteLiteral("            <div class=\"alert alert-warning mt-2 mb-0\">El detalle de consumos no cuadra co" +
                "n los totales del complemento; se usaron los totales declarados.</div>\r\n");
#nullable restore
#line 115 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
        }

#line default
#line hidden
#nullable disable
            // This closes the fuel section inside its pattern-matched block.
            WriteLiteral("    </section>\r\n");
#nullable restore
#line 117 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
}

#line default
#line hidden
#nullable disable
            // The totals section is always present in the detail path. It starts with the
            // subtotal.
            WriteLiteral(@"
<section class=""mb-3"">
    <h3 class=""h6"">Totales</h3>
    <dl class=""row mb-0"">
        <dt class=""col-sm-3"">Subtotal</dt><dd class=""col-sm-9"">");
#nullable restore
#line 121 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                        // The CFDI subtotal is formatted by M.
                                                        Write(M( c.Subtotal));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 122 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
         // The discount row appears only when Descuento has a value. A discount of exactly zero
         // still matches the pattern and prints "0.00".
         if (c.Descuento is decimal desc)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <dt class=\"col-sm-3\">Descuento</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 124 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The matched discount value, desc, is formatted by
                                                                // M.
                                                                Write(M( desc));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 125 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
        }

#line default
#line hidden
#nullable disable
            // The total is shown in bold, after the optional discount row.
            WriteLiteral("        <dt class=\"col-sm-3\">Total</dt><dd class=\"col-sm-9\"><strong>");
#nullable restore
#line 126 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The total is taken from the CFDI itself, not
                                                         // computed from the subtotal and discount.
                                                         Write(M( c.Total));

#line default
#line hidden
#nullable disable
            // This closes the totals section before the optional related-CFDI table.
            WriteLiteral("</strong></dd>\r\n    </dl>\r\n</section>\r\n\r\n");
#nullable restore
#line 129 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The property pattern skips the section when Relacionados is null or empty, so no null check is
 // needed.
 if (c.Relacionados is { Count: > 0 })
{

#line default
#line hidden
#nullable disable
            // The related-CFDI table has two columns: the relation type and the UUID.
            WriteLiteral(@"    <section class=""mb-3"">
        <h3 class=""h6"">CFDI relacionados</h3>
        <div class=""dx-table-wrap"">
            <table class=""table table-sm"">
                <thead><tr><th>Tipo de relación</th><th>UUID</th></tr></thead>
                <tbody>
");
#nullable restore
#line 135 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                     // Each related CFDI becomes one table row.
                     foreach (var rel in c.Relacionados)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <tr><td>");
#nullable restore
#line 137 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                           // The relation type is described through the CfdiCatalogo TipoRelacion
                           // table, and unknown codes are blank.
                           Write(Cat(CatalogoCfdi.TipoRelacion, rel.TipoRelacion));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td><code>");
#nullable restore
#line 137 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                     // The related UUID goes in a code element, like the
                                                                                                     // main UUID in the header.
                                                                                                     Write(rel.Uuid);

#line default
#line hidden
#nullable disable
            // This closes the code element, the cell and the row for one related CFDI.
            WriteLiteral("</code></td></tr>\r\n");
#nullable restore
#line 138 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // This closes the related-CFDI table and section inside the pattern check.
            WriteLiteral("                </tbody>\r\n            </table>\r\n        </div>\r\n    </section>\r\n");
#nullable restore
#line 142 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 144 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The payment-complement block runs only when Pagos holds a PagosCfdi.
 if (c.Pagos is PagosCfdi pagos)
{
    // Each payment in the complement gets its own section. An empty Pagos list writes nothing.
    foreach (var pago in pagos.Pagos)
    {

#line default
#line hidden
#nullable disable
            // The payment section heading starts with "Pago del", and the date follows.
            WriteLiteral("        <section class=\"mb-3\">\r\n            <h3 class=\"h6\">Pago del ");
#nullable restore
#line 148 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                            // The payment date goes through F, so it shows as yyyy-MM-dd, or as
                            // nothing when it is absent.
                            Write(F(pago.FechaPago));

#line default
#line hidden
#nullable disable
            // Each payment's own description list follows the heading.
            WriteLiteral("</h3>\r\n            <dl class=\"row mb-2\">\r\n                <dt class=\"col-sm-3\">Forma de pago</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 150 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The payment form is described through CatalogoSat,
                                                                // the same catalogue used in the CFDI's Pago
                                                                // section.
                                                                Write(CatalogoSat.DescribirFormaPago(pago.FormaDePago));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                <dt class=\"col-sm-3\">Moneda</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 151 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The payment currency is written raw.
                                                                Write(pago.Moneda);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                <dt class=\"col-sm-3\">Monto</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 152 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                              // The payment amount is formatted by M.
                                                              Write(M( pago.Monto));

#line default
#line hidden
#nullable disable
            // A six-column table lists the documents that this payment settles. All four numeric
            // columns are right-aligned.
            WriteLiteral(@"</dd>
            </dl>
            <h4 class=""h6"">Documentos pagados</h4>
            <div class=""dx-table-wrap"">
                <table class=""table table-sm"">
                    <thead><tr><th>UUID</th><th>Serie y folio</th><th class=""text-end"">Parcialidad</th><th class=""text-end"">Saldo anterior</th><th class=""text-end"">Importe pagado</th><th class=""text-end"">Saldo insoluto</th></tr></thead>
                    <tbody>
");
#nullable restore
#line 158 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                         // Each paid document becomes one row inside this payment's section.
                         foreach (var d in pago.Documentos)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n                                <td><code>" +
                       "");
#nullable restore
#line 160 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                    // The paid document's ID is shown in a code element, like the
                                    // other UUIDs.
                                    Write(d.IdDocumento);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></td>\r\n                                <td>");
#nullable restore
#line 161 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The document's series and folio use the same SerieFolio joining
                               // as the header.
                               Write(SerieFolio(d.Serie, d.Folio));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 162 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The installment number is written as given,
                                                // without M.
                                                Write(d.NumParcialidad);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 163 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The previous balance is formatted by M and is
                                                // blank when null.
                                                Write(M(d.SaldoAnterior));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 164 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                 // The paid amount is formatted by M and is blank
                                                 // when null.
                                                 Write(M(d.ImportePagado));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 165 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                 // The outstanding balance is formatted by M and is
                                                 // blank when null.
                                                 Write(M(d.SaldoInsoluto));

#line default
#line hidden
#nullable disable
            // This closes one document row before the next one in this payment.
            WriteLiteral("</td>\r\n                            </tr>\r\n");
#nullable restore
#line 167 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                        }

#line default
#line hidden
#nullable disable
            // This closes the documents table and this payment's section. The outer loop then
            // moves to the next payment.
            WriteLiteral("                    </tbody>\r\n                </table>\r\n            </div>\r\n" +
                        "        </section>\r\n");
#nullable restore
#line 171 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
    }
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 173 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The payroll block runs only when Nomina holds a NominaCfdi. The summary, employee, perceptions,
 // deductions and other-payments sections below are all inside this block and can use nomina.
 if (c.Nomina is NominaCfdi nomina)
{

#line default
#line hidden
#nullable disable
            // The payroll summary opens with the payment date row.
            WriteLiteral("    <section class=\"mb-3\">\r\n        <h3 class=\"h6\">Nómina</h3>\r\n        <dl class=\"row mb-0\">\r\n            <dt class=\"col-sm-3\">Fecha de pago</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 177 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                             // The payroll payment date goes through F.
                                                             Write(F(nomina.FechaPago));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Periodo</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 178 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                             // The period start is written before the " a "
                                                             // separator, and the end date follows. A missing
                                                             // date leaves its side blank.
                                                             Write(F(nomina.FechaInicialPago));

#line default
#line hidden
#nullable disable
            WriteLiteral(" a ");
#nullable restore
#line 178 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                              // The period end date goes through F.
                                                                                                              Write(F(nomina.FechaFinalPago));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Días pagados</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 179 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                               // Paid days use up to three decimals with trailing
                                                               // zeros dropped. For example, 15 prints "15" and
                                                               // 15.5 prints "15.5". A null value writes nothing.
                                                               Write(nomina.NumDiasPagados?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Total de percepciones</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 180 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                      // The declared total of perceptions is formatted by
                                                                      // M. It is not derived from the table below.
                                                                      Write(M(nomina.TotalPercepciones));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Total de deducciones</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 181 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                     // The declared total of deductions is formatted by
                                                                     // M.
                                                                     Write(M(nomina.TotalDeducciones));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n            <dt class=\"col-sm-3\">Total de otros pagos</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 182 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                  // The declared total of other payments is formatted
                                                                  // by M.
                                                                  Write(M(nomina.TotalOtrosPagos));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 183 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
             // The payroll-type row appears only for a non-empty code. The code is then resolved
             // through the CfdiCatalogo TipoNomina table.
             if (!string.IsNullOrEmpty(nomina.TipoNomina))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Tipo de nómina</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 185 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                              // Cat returns an empty string when the code is
                                                              // missing from the table, so the row can be present
                                                              // but blank.
                                                              Write(Cat(CatalogoCfdi.TipoNomina, nomina.TipoNomina));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 186 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 187 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
             // The employer registration row appears only when the value is non-empty.
             if (!string.IsNullOrEmpty(nomina.RegistroPatronal))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <dt class=\"col-sm-3\">Registro patronal</dt><dd class=\"col-sm-9\"><span" +
                " class=\"dx-mono\">");
#nullable restore
#line 189 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                // The employer registration is shown in the
                                                                                // monospaced dx-mono style.
                                                                                Write(nomina.RegistroPatronal);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></dd>\r\n");
#nullable restore
#line 190 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
            }

#line default
#line hidden
#nullable disable
            // This closes the payroll summary before the optional employee section.
            WriteLiteral("        </dl>\r\n    </section>\r\n");
#nullable restore
#line 193 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
 // The employee section opens if at least one field has data. Overload resolution picks a Dato per
 // field type: strings count only when they are not null or whitespace, and dates and decimals
 // count when they have a value. Empleado is read without a null check. A field that holds only
 // whitespace does not open the section on its own, but the IsNullOrEmpty checks below would still
 // print it once the section is open.
 if (Dato(nomina.Empleado.NumEmpleado) || Dato(nomina.Empleado.Curp) || Dato(nomina.Empleado.NumSeguridadSocial) || Dato(nomina.Empleado.FechaInicioRelLaboral) || Dato(nomina.Empleado.Puesto) || Dato(nomina.Empleado.Departamento) || Dato(nomina.Empleado.TipoContrato) || Dato(nomina.Empleado.TipoRegimen) || Dato(nomina.Empleado.PeriodicidadPago) || Dato(nomina.Empleado.SalarioBaseCotApor) || Dato(nomina.Empleado.SalarioDiarioIntegrado))
{

#line default
#line hidden
#nullable disable
            // The employee data goes in a nested section with its own description list.
            WriteLiteral("        <section class=\"mb-3\">\r\n            <h4 class=\"h6\">Empleado</h4>\r\n            <d" +
                "l class=\"row mb-0\">\r\n");
#nullable restore
#line 197 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // Each employee row below repeats the same pattern: a separate check means only
                 // the fields that are present get a dt and dd pair.
                 if (!string.IsNullOrEmpty(nomina.Empleado.NumEmpleado))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Número de empleado</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 199 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                         // The employee number is written raw.
                                                                         Write(nomina.Empleado.NumEmpleado);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 200 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 201 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The CURP row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.Curp))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">CURP</dt><dd class=\"col-sm-9\"><span class=\"dx" +
                "-mono\">");
#nullable restore
#line 204 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                    // The CURP is written in the monospaced style.
                                                    Write(nomina.Empleado.Curp);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></dd>\r\n");
#nullable restore
#line 205 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 206 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The social security number row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.NumSeguridadSocial))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Número de seguridad social</dt><dd class=\"co" +
                "l-sm-9\"><span class=\"dx-mono\">");
#nullable restore
#line 208 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                // The social security number is written in the
                                                                // monospaced style.
                                                                Write(nomina.Empleado.NumSeguridadSocial);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></dd>\r\n");
#nullable restore
#line 209 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 210 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The start date of the working relationship prints only when it has a value. The
                 // pattern binds it to ir for formatting.
                 if (nomina.Empleado.FechaInicioRelLaboral is DateTime ir)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Inicio de relación laboral</dt><dd class=\"" +
                "col-sm-9\">");
#nullable restore
#line 212 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                          // The matched date is formatted by F as yyyy-MM-dd.
                                                                          Write(F(ir));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 213 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 214 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The job title row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.Puesto))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Puesto</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 216 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                  // The job title is written raw.
                                                  Write(nomina.Empleado.Puesto);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 217 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 218 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The department row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.Departamento))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Departamento</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 220 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                           // The department is written raw.
                                                           Write(nomina.Empleado.Departamento);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 221 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 222 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The contract type row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.TipoContrato))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Tipo de contrato</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 224 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The contract type code is written raw, without a
                                                         // catalogue lookup, unlike the pay frequency.
                                                         Write(nomina.Empleado.TipoContrato);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 225 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 226 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The regime type row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.TipoRegimen))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Tipo de régimen</dt><dd class=\"col-sm-9\">");
#nullable restore
#line 228 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                       // The regime type code is written raw.
                                                       Write(nomina.Empleado.TipoRegimen);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 229 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 230 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The pay frequency row appears only when the value is non-empty.
                 if (!string.IsNullOrEmpty(nomina.Empleado.PeriodicidadPago))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Periodicidad de pago</dt><dd class=\"col-sm-9" +
                "\">");
#nullable restore
#line 232 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                    // The pay frequency is resolved through the
                                                                    // CfdiCatalogo PeriodicidadPago table, and unknown
                                                                    // codes print blank.
                                                                    Write(Cat(CatalogoCfdi.PeriodicidadPago, nomina.Empleado.PeriodicidadPago));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 233 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 234 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The contribution base salary prints only when it has a value. Zero still
                 // counts.
                 if (nomina.Empleado.SalarioBaseCotApor is decimal sb)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Salario base de cotización</dt><dd class=" +
                "\"col-sm-9\">");
#nullable restore
#line 236 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                   // The matched salary, sb, is formatted by M.
                                                                   Write(M( sb));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 237 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 238 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                 // The integrated daily salary prints only when it has a value.
                 if (nomina.Empleado.SalarioDiarioIntegrado is decimal sdi)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <dt class=\"col-sm-3\">Salario diario integrado</dt><dd class=\"c" +
                "ol-sm-9\">");
#nullable restore
#line 240 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                               // The matched value, sdi, is formatted by M.
                                                               Write(M( sdi));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n");
#nullable restore
#line 241 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                }

#line default
#line hidden
#nullable disable
            // This closes the employee list and its section inside the Dato check.
            WriteLiteral("            </dl>\r\n        </section>\r\n");
#nullable restore
#line 244 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line 246 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
     // The perceptions table appears only when there are entries. Percepciones is counted without
     // a null check.
     if (nomina.Percepciones.Count > 0)
    {

#line default
#line hidden
#nullable disable
            // The perceptions table has five columns, with taxed and exempt amounts right-aligned.
            WriteLiteral(@"        <section class=""mb-3"">
            <h4 class=""h6"">Percepciones</h4>
            <div class=""dx-table-wrap"">
                <table class=""table table-sm"">
                    <thead><tr><th>Tipo</th><th>Clave</th><th>Concepto</th><th class=""text-end"">Gravado</th><th class=""text-end"">Exento</th></tr></thead>
                    <tbody>
");
#nullable restore
#line 252 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                         // Each perception becomes one row.
                         foreach (var per in nomina.Percepciones)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n                                <td>");
#nullable restore
#line 254 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The perception type is written raw.
                               Write(per.TipoPercepcion);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td>");
#nullable restore
#line 255 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The perception key is written raw.
                               Write(per.Clave);

#line default
#line hidden
#nullable disable
            WriteLiteral(
                "</td>\r\n                                <td class=\"dx-c-texto\">\r\n                    " +
                "                ");
#nullable restore
#line 257 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The perception concept is written with encoding.
                               Write(per.Concepto);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 258 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                     // Overtime lines appear only for a non-empty HorasExtra list.
                                     // The pattern also binds the list to horasExtra for the loop.
                                     if (per.HorasExtra is { Count: > 0 } horasExtra)
                                    {
                                        // Each overtime entry adds one small muted line under the
                                        // concept, inside the same cell.
                                        foreach (var he in horasExtra)
                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <div class=\"text-muted small\">Horas " +
                       "extra: ");
#nullable restore
#line 261 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                   // Days use up to two decimals with trailing zeros
                                                                   // dropped. For example, 2 prints "2" and 1.5 prints
                                                                   // "1.5".
                                                                   Write(he.Dias.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral(" días, tipo ");
#nullable restore
#line 261 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                                                      // The hour type code is written raw.
                                                                                                                                      Write(he.TipoHoras);

#line default
#line hidden
#nullable disable
            WriteLiteral(", ");
#nullable restore
#line 261 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                                                                             // Hours use the same "0.##" format as days. For
                                                                                                                                                             // example, 3.25 prints "3.25".
                                                                                                                                                             Write(he.Horas.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral(" horas, importe ");
#nullable restore
#line 261 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                                                                                                                                                // The overtime amount is formatted by M.
                                                                                                                                                                                                                Write(M(he.Importe));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 262 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                        }
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </td>\r\n                                <td clas" +
                        "s=\"text-end\">");
#nullable restore
#line 265 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                         // The taxed amount is formatted by M.
                                                         Write(M(per.ImporteGravado));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 266 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                 // The exempt amount is formatted by M.
                                                 Write(M(per.ImporteExento));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            </tr>\r\n");
#nullable restore
#line 268 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                        }

#line default
#line hidden
#nullable disable
            // The footer label spans the first three columns, so the two sums line up under the
            // taxed and exempt columns.
            WriteLiteral("                    </tbody>\r\n                    <tfoot>\r\n                 " +
                       "       <tr>\r\n                            <th colspan=\"3\">Total</th>\r\n      " +
                       "                      <th class=\"text-end\">");
#nullable restore
#line 273 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The taxed total is added up from the rows shown
                                            // here, not read from TotalPercepciones. For example,
                                            // rows of 1000 and 500.25 print "1,500.25".
                                            Write(M(nomina.Percepciones.Sum(p => p.ImporteGravado)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n                            <th class=\"text-end\">");
#nullable restore
#line 274 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The exempt total is added up from the rows in the
                                            // same way.
                                            Write(M(nomina.Percepciones.Sum(p => p.ImporteExento)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n                        </tr>\r\n                    </tfoot>\r\n                " +
                "</table>\r\n            </div>\r\n        </section>\r\n");
#nullable restore
#line 279 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 281 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
     // The deductions table appears only when there are entries.
     if (nomina.Deducciones.Count > 0)
    {

#line default
#line hidden
#nullable disable
            // The deductions table has four columns, with only the amount right-aligned.
            WriteLiteral(@"        <section class=""mb-3"">
            <h4 class=""h6"">Deducciones</h4>
            <div class=""dx-table-wrap"">
                <table class=""table table-sm"">
                    <thead><tr><th>Tipo</th><th>Clave</th><th>Concepto</th><th class=""text-end"">Importe</th></tr></thead>
                    <tbody>
");
#nullable restore
#line 287 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                         // Each deduction becomes one row.
                         foreach (var ded in nomina.Deducciones)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n                                <td>");
#nullable restore
#line 289 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The deduction type is written raw.
                               Write(ded.TipoDeduccion);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td>");
#nullable restore
#line 290 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The deduction key is written raw.
                               Write(ded.Clave);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"dx-c-texto\">");
#nullable restore
#line 291 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The deduction concept is written with encoding.
                                                Write(ded.Concepto);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 292 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The deduction amount is formatted by M.
                                                Write(M(ded.Importe));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            </tr>\r\n");
#nullable restore
#line 294 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </tbody>\r\n                    <tfoot>\r\n                 " +
                       "       <tr>\r\n                            <th colspan=\"3\">Total</th>\r\n      " +
                       "                      <th class=\"text-end\">");
#nullable restore
#line 299 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The footer total is added up from the listed
                                            // deductions, not read from TotalDeducciones.
                                            Write(M(nomina.Deducciones.Sum(d => d.Importe)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n                        </tr>\r\n                    </tfoot>\r\n                " +
                "</table>\r\n            </div>\r\n        </section>\r\n");
#nullable restore
#line 304 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 306 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
     // The other-payments table appears only when there are entries.
     if (nomina.OtrosPagos.Count > 0)
    {
        // This flag is computed once and then used for the header, for every row and for the
        // footer. That keeps the column count the same throughout the table. If any row has a
        // subsidy, the extra column appears for all rows.
        var mostrarSubsidio = nomina.OtrosPagos.Any(o => o.SubsidioCausado is not null);

#line default
#line hidden
#nullable disable
            // The header row starts with the four fixed columns. The subsidy header is added
            // conditionally after them.
            WriteLiteral(@"        <section class=""mb-3"">
            <h4 class=""h6"">Otros pagos</h4>
            <div class=""dx-table-wrap"">
                <table class=""table table-sm"">
                    <thead>
                        <tr>
                            <th>Tipo</th><th>Clave</th><th>Concepto</th><th class=""text-end"">Importe</th>
");
#nullable restore
#line 313 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // The header cell for the subsidy column is written only when the
                             // flag is set.
                             if (mostrarSubsidio)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <th class=\"text-end\">Subsidio causado</th>\r\n");
#nullable restore
#line 315 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tr>\r\n                    </thead>\r\n                   " +
                " <tbody>\r\n");
#nullable restore
#line 318 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                         // Each other payment becomes one row.
                         foreach (var otro in nomina.OtrosPagos)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n                                <td>");
#nullable restore
#line 320 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The other-payment type is written raw.
                               Write(otro.TipoOtroPago);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td>");
#nullable restore
#line 321 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                               // The other-payment key is written raw.
                               Write(otro.Clave);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"dx-c-texto\">");
#nullable restore
#line 322 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The other-payment concept is written with
                                                // encoding.
                                                Write(otro.Concepto);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <td class=\"text-end\">");
#nullable restore
#line 323 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // The other-payment amount is formatted by M.
                                                Write(M(otro.Importe));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n");
#nullable restore
#line 324 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                 // The subsidy cell depends on the same flag, so a row without a
                                 // subsidy still gets a cell and the columns stay aligned.
                                 if (mostrarSubsidio)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <td class=\"text-end\">");
#nullable restore
#line 326 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                    // M turns a null subsidy into an empty cell.
                                                    Write(M(otro.SubsidioCausado));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n");
#nullable restore
#line 327 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </tr>\r\n");
#nullable restore
#line 329 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </tbody>\r\n                    <tfoot>\r\n                 " +
                       "       <tr>\r\n                            <th colspan=\"3\">Total</th>\r\n      " +
                       "                      <th class=\"text-end\">");
#nullable restore
#line 334 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                            // The footer total is added up from the listed rows,
                                            // not read from TotalOtrosPagos.
                                            Write(M(nomina.OtrosPagos.Sum(o => o.Importe)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n");
#nullable restore
#line 335 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                             // The footer subsidy cell appears only with the flag, which matches
                             // the header.
                             if (mostrarSubsidio)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <th class=\"text-end\">");
#nullable restore
#line 337 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                // Null subsidies count as zero in the sum. For
                                                // example, rows of 100 and null print "100.00".
                                                Write(M(nomina.OtrosPagos.Sum(o => o.SubsidioCausado ?? 0m)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n");
#nullable restore
#line 338 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                            }

#line default
#line hidden
#nullable disable
            // This closes the other-payments table and its section, still inside the payroll
            // block.
            WriteLiteral("                        </tr>\r\n                    </tfoot>\r\n                " +
                "</table>\r\n            </div>\r\n        </section>\r\n");
#nullable restore
#line 343 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 345 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
}

#line default
#line hidden
#nullable disable
            // The action buttons are right-aligned in a flex row, and the two links follow.
            WriteLiteral("\r\n<div class=\"d-flex gap-2 justify-content-end\">\r\n    ");
            // This opens an anchor tag helper with a start and end tag. Its body lambda writes the
            // PDF label as the link text.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f2818618007f91ff24d872fb005aa656af5f85acb68b75c03e59e49f626a288167060", async() => {
                WriteLiteral("PDF");
            }
            );
            // A new AnchorTagHelper is created for the PDF link.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // The button classes are a plain HTML attribute that is passed through, not a helper
            // property.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // The link targets the /Cfdis/Index page. The helper turns this into an href when it
            // runs.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // The Pdf page handler picks which handler on that page the link calls.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.PageHandler = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            // Route values are a dictionary property. A null dictionary cannot take the id entry,
            // so rendering stops with an InvalidOperationException.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                // The error names the asp-route-id attribute and the RouteValues property, so the
                // message points at the failing assignment.
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            // This starts capturing the attribute value so that whatever is written next becomes
            // the id string, not page output.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 349 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                // The model's Id goes into the capture buffer and
                                                                                // becomes the id route value for the PDF link.
                                                                                WriteLiteral(Model.Id);

#line default
#line hidden
#nullable disable
            // This ends the capture, and the buffer now holds the id text.
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Setting the id entry adds it to the generated link's route values.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            // The id is also recorded as the asp-route-id attribute on the context.
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Running the helper builds the href from the page, the handler and the id.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // This closes the PDF link's scope before the XML link opens.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n    ");
            // The XML link uses the same steps as the PDF link. It differs only in its label and
            // its handler.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f2818618007f91ff24d872fb005aa656af5f85acb68b75c03e59e49f626a288169536", async() => {
                WriteLiteral("XML");
            }
            );
            // A fresh AnchorTagHelper replaces the PDF link's helper in the shared field.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // The Xml handler attribute is the only setting that differs from the PDF link.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.PageHandler = (string)__tagHelperAttribute_4.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_4);
            // The same null guard on RouteValues applies before the id is assigned.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            BeginWriteTagHelperAttribute();
#nullable restore
#line 350 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"
                                                                                   // The same Model.Id is captured, so both links point
                                                                                   // to the same CFDI.
                                                                                   WriteLiteral(Model.Id);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // The captured id becomes the XML link's id route value.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // This closes the last scope and leaves the context stack balanced at the end of the
            // render.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // This closes the action-button container, which ends the panel.
            WriteLiteral("\r\n</div>\r\n");
        }
        #pragma warning restore 1998
#nullable restore
#line 352 "C:\Users\usuario\source\repos\DescargaXML-v3\App\Pages\Cfdis\_DetalleCfdi.cshtml"

/// <summary>
/// M formats a nullable amount with N2 in the invariant culture. For example, 1234.5 gives
/// "1,234.50" and -3 gives "-3.00". Null gives an empty string, so missing amounts leave blank
/// cells.
/// </summary>
static string M(decimal? v) => v is decimal x ? x.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
/// <summary>
/// The string overload treats null, empty and whitespace-only values as no data. It is only used in
/// the employee-section check.
/// </summary>
static bool Dato(string? s) => !string.IsNullOrWhiteSpace(s);
/// <summary>
/// The date overload counts any value that is present.
/// </summary>
static bool Dato(DateTime? d) => d.HasValue;
/// <summary>
/// The decimal overload counts any value that is present, including zero.
/// </summary>
static bool Dato(decimal? d) => d.HasValue;
/// <summary>
/// F formats a nullable date as yyyy-MM-dd in the invariant culture. The null-coalescing turns a
/// missing date into an empty string.
/// </summary>
static string F(DateTime? d) => d?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
/// <summary>
/// SerieFolio keeps only the parts that are not blank and joins them with a hyphen. For example,
/// "A" and "7" give "A-7", " " and "7" give "7", and two blanks give an empty string.
/// </summary>
static string SerieFolio(string? s, string? f) => string.Join("-", new[] { s, f }.Where(x => !string.IsNullOrWhiteSpace(x)));
/// <summary>
/// Cat returns an empty string for a null or empty code without calling Describir. If Describir
/// gives back anything other than a string, the result is also an empty string, so a raw code never
/// appears here.
/// </summary>
static string Cat(IReadOnlyDictionary<string, string> cat, string? clave)
    => string.IsNullOrEmpty(clave) ? "" : (CatalogoCfdi.Describir(cat, clave) is string x ? x : "");

#line default
#line hidden
#nullable disable
        /// <summary>
        /// The partial-name attribute is shared by both _CancelacionDetalle blocks and across all
        /// renders. Being static and readonly, it is built only once.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_CancelacionDetalle", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The button class attribute is an HtmlString, so the class text is written without
        /// further encoding. Both links share it.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-outline-primary btn-sm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The target page attribute is shared by the PDF and XML links.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Cfdis/Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This handler attribute sends the first link to Pdf.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Pdf", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This handler attribute sends the second link to Xml.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Xml", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
