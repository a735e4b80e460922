/*
 * Renders a fixed Spanish help fragment for the page that checks received CFDI against the SAT
 * article 69-B supplier list. ExecuteAsync writes three literal HTML chunks straight to the page
 * output, in order. It reads no model data and has no branches, so every request produces the same
 * output. The framework finds the class by the view path in its metadata attribute and fills the
 * injected helper properties before rendering; nothing in this class reads them.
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
    /// The identifier must equal the path used to locate this help view, or the lookup fails. The
    /// second attribute makes a runtime metadata update build a new type instead of patching this
    /// one in place.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Shared/Ayuda/_Efos_Index.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Shared_Ayuda__Efos_Index : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// The model type is object and nothing here is awaited, so the method finishes
        /// synchronously. WriteLiteral appends text without HTML encoding, so each literal must
        /// already be valid markup and use escaped quotes.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // The three chunks are consecutive slices of one HTML string, and this one ends inside
            // a strong tag that the next call closes. They must therefore be written in this
            // order, with nothing emitted between them.
            WriteLiteral("<p>Cruza la lista pública del artículo 69-B del SAT (empresas que facturan operaciones simuladas) con los CFDI que la empresa ha recibido, y muestra qué proveedores aparecen y por cuánto.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Origen de la lista:</strong> es un archivo público del SAT; no usa e.firma ni inicia sesión en ningún portal. Se baja cada lunes a las 6:00 (hora de México). La dirección del archivo se cambia en Configuración. El encabezado de la página dice a qué fecha está la lista, cuántos RFC trae y cuándo se revisó.</li>\r\n    <li><strong>Qué proveedores aparecen:</strong> los emisores de CFDI recibidos de tipo ingreso o egreso, no cancelados, cuyo RFC está en la lista. Los pagos, nóminas y traslados no cuentan. Solo se compara el RFC.</li>\r\n    <li><strong>Situación:</strong> \"Presunto\" y \"Definitivo\" son los que importan; \"Desvirtuado\" y \"Sentencia favorable\" son historial y solo salen si marcas \"Incluir desvirtuados y con sentencia\".</li>\r\n    <li><strong>Importes:</stro");
            // The text says a definitive supplier's deadline is the publication date plus 30
            // calendar days, so a publication on day 0 gives a deadline on day 30. This is only
            // help text; no calculation happens here.
            WriteLiteral("ng> las facturas de ingreso suman y las de egreso restan, en MXN con el tipo de cambio del propio CFDI. Los que no lo traen no se suman y se cuentan aparte (\"sin tipo de cambio\"). El IVA es el trasladado del comprobante.</li>\r\n    <li><strong>Pendientes en Despacho:</strong> cada proveedor presunto genera un pendiente de severidad media. Cuando pasa a definitivo sube a alta y su fecha límite es la publicación (DOF, o la del SAT si no hay) más 30 días naturales; es un plazo de referencia de Control Agent, no el cómputo legal. Si el proveedor desvirtúa o gana sentencia, el pendiente se cierra solo, incluso si ya lo habías marcado como resuelto. La columna \"Pendiente\" dice si sigue abierto o resuelto.</li>\r\n    <li><strong>Ver facturas:</strong> despliega las facturas de ese proveedor con las pólizas contables que las registran; \"Sin contabilizar\" es muy común y no es un error. Las pólizas se leen de la contabilidad de la empresa, solo lectura; si esa base no se puede leer, salen las facturas sin pólizas.</li>\r\n");
            // The numbers quoted here (the 30-minute refresh guard, the 1000-row minimum, the
            // 60-day staleness warning) are plain text. If the behaviour they describe changes,
            // this wording has to be edited by hand to stay accurate.
            WriteLiteral("</ul>\r\n\r\n<h3 class=\"h6\">Lo que puedes hacer</h3>\r\n<ul>\r\n    <li><strong>Actualizar ahora</strong> pide la lista en ese momento. Si ya se pidió o se intentó hace menos de 30 minutos (con éxito o con falla), no vuelve a pedirla y te lo dice.</li>\r\n    <li><strong>Exportar Excel</strong> baja dos hojas: Proveedores y \"Facturas y pólizas\" (una fila por factura y póliza). Respeta \"Incluir desvirtuados\" pero ignora el filtro de Situación.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Ten en cuenta</h3>\r\n<ul>\r\n    <li>Si la lista no se baja bien, la anterior se conserva intacta: un archivo con menos de 1000 registros o sin las columnas esperadas se rechaza. Si pasan más de 60 días desde la fecha de la última lista buena, sale un aviso en la página y otro en los pendientes técnicos.</li>\r\n    <li>Los renglones de la lista con RFC mal formado se omiten.</li>\r\n</ul>\r\n");
        }

        /// <summary>
        /// The view activator sets the RazorInject properties from dependency injection before
        /// ExecuteAsync runs. The private setters stop other code from replacing them.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Typed with object to match the page's model type.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
