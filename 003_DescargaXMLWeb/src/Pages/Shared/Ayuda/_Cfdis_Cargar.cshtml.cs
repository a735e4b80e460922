/*
 * Writes a set Spanish help fragment for manual CFDI XML upload. It explains how each file is
 * registered in the company's history and sent on, when a file is skipped, what a SAT Metadata
 * file does, and the RFC match rule. ExecuteAsync writes three constant strings in sequence, with
 * the text running across the calls. It takes nothing from the model or the request.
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
    /// The Identifier path /Pages/Shared/Ayuda/_Cfdis_Cargar.cshtml is what Razor uses to find this
    /// class.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Cfdis_Cargar.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Cfdis_Cargar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Returns a completed Task; nothing is awaited.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Per the text, a file is skipped when it is not a readable CFDI, when its RFC is
            // neither the issuer nor the receiver of the chosen company, or when its UUID is
            // already registered there, even in an error state. So nothing is overwritten or
            // duplicated.
            WriteLiteral("<p>Sirve para meter a mano CFDI en XML que ya tienes (por ejemplo, uno que el SAT" +
" no entregó) y mandarlos al ADD.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li>Ca" +
"da archivo se lee, se registra en el Historial de la empresa elegida y se intenta subir al A" +
"DD en el mismo momento. El resultado de cada archivo aparece abajo, uno por uno.</li>\r\n    <" +
"li><strong>Omitido:</strong> el archivo no es un CFDI legible, su RFC no es de la empresa el" +
"egida (ni como emisor ni como receptor), o su UUID ya estaba registrado para esa empresa (au" +
"nque estuviera \"Detectado\" o con error). No se pisa ni se duplica.</li>\r\n    <li><strong>R" +
"egistrado, pero no se pudo cargar al ADD:</strong> el CFDI sí quedó en el Historial; el moti" +
"vo sale en el resultado y en \"Último error\". Se reintenta desde el Historial.</li>\r\n    <li" +
"><strong>Metadata del SAT:</strong> si subes el .txt (o el .zip) de Metadata que bajas del po" +
"rtal del SAT, Control Agent no crea CFDI: marca como cancelados los que el SAT reporta así, " +
"guarda la fecha de cancela");
            // Says a Metadata file marks as cancelled what the SAT reports as cancelled, never
            // turns a cancelled CFDI back to valid, and counts the folios missing locally. The RFC
            // comparison ignores case and spaces.
            WriteLiteral("ción del SAT y vuelve a evaluar las cancelaciones tardías. Nunca regresa a vigente" +
" un CFDI que ya estaba cancelado. El resumen dice cuántos folios de la Metadata no están en " +
"Control Agent (por ejemplo, porque su XML aún no se ha cargado).</li>\r\n    <li>Un .zip puede" +
" traer XML y Metadata juntos; cada archivo de adentro se procesa por separado.</li>\r\n    <li" +
">Al terminar, Control Agent vuelve a evaluar los pendientes de anticipos y facilidades de la" +
" empresa (y los de nómina e INFONAVIT si cargaste alguna nómina).</li>\r\n</ul>\r\n\r\n<h3 class=" +
"\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Control Agent rechaza cualquier CFDI que no sea emiti" +
"do ni recibido por la empresa que elegiste: el RFC debe coincidir (sin importar mayúsculas ni" +
" espacios) con el del emisor o el del receptor. Si la carga falla por este motivo, comprueba" +
" que elegiste la empresa correcta.</li>\r\n    <li>Los reportes ubican cada CFDI por su fecha " +
"y tipo, igual que los descargados del SAT; uno cargado aquí cuenta como cualquier otro. Si l" +
"uego se cancela, la ve");
            // Finishes the sentence begun at the end of the previous call and closes the list.
            WriteLiteral("rificación diaria contra el SAT (año en curso y anterior) lo marca.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
            #nullable restore
        /// <summary>
        /// Set through dependency injection before rendering; the private setters keep callers from
        /// replacing them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
