/*
 * Renders the longest static help section, for the main configuration page. It covers the SAT
 * download interval (1 to 24 hours) and window (1 to 30 days), the fixed days for each portal
 * check, the weekly reviews, the 69-B list source, recurring items, file naming and INFONAVIT
 * values. ExecuteAsync writes five literal pieces in order. The first is a regular string, and the
 * rest are verbatim strings whose source line breaks and indentation go into the HTML as
 * whitespace that the browser collapses. No data is read, so every schedule and default shown is
 * fixed text.
 */
#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #line default
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    /// <summary>
    /// Identifies this class as the compiled form of
    /// /Pages/Shared/Ayuda/_Configuracion_Index.cshtml, and a lookup by that path lands here.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Configuracion_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Configuracion_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The body only writes literals and never awaits, so the task it returns is already
        /// finished.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// Worked example from the text: with the default window of 2 days, each run requests from today
// minus 2 days through today. Today is included, so anything missed today is requested again on
// the next run. The piece stops mid-word inside the portal list item.
WriteLiteral("<p>Aquí defines cuándo trabaja Control Agent por su cuenta (descargas del SAT, consultas a los portales, revisiones de pendientes) y cómo se nombran los archivos que descargas. Solo los administradores entran a esta página. El índice de arriba lleva a cada sección. Las horas de los portales se cambian en una sola tabla, con un solo Guardar.</p>\r\n\r\n<h3 class=\"h6\">Cómo funciona</h3>\r\n<ul>\r\n    <li><strong>Descarga automática del SAT:</strong> cada corrida pide los CFDI emitidos y recibidos de todas las empresas activas, desde \"hoy menos la ventana\" hasta hoy, con el día en curso incluido (hora de México). El intervalo va de 1 a 24 horas y la ventana de 1 a 30 días. Por omisión: cada 24 horas y 2 días. La ventana móvil vuelve a pedir los días recientes en cada corrida, así que lo que faltó de hoy entra en la siguiente. Al guardar, la programación cambia de inmediato.</li>\r\n    <li><strong>Consultas a los portales del SAT y del IMSS:</strong> cada una tiene solo la hora (0 a 23, hora de México); los días ya viene");
// The verbatim @ string keeps its line breaks, so the nested <ul> of portal schedules keeps its
// source indentation in the output. Quotes inside it would have to be doubled.
WriteLiteral(@"n definidos:
        <ul>
            <li>Constancia de situación fiscal: días 1 a 5 de cada mes (por omisión, 7:00). El día 1 se intenta con todas las empresas; del 2 al 5 solo con las que siguen sin constancia.</li>
            <li>Opinión de cumplimiento del SAT y opinión del IMSS: días 27 a fin de mes (por omisión, 7:00 y 8:00), solo con las empresas que todavía no la tienen ese mes.</li>
            <li>Buzón Tributario: lunes a viernes (por omisión, 9:00).</li>
            <li>Declaraciones mensuales y DIOT: días 22 a 28 (por omisión, 7:00). Revisan el mes anterior, solo de las empresas que aún no están en orden. La DIOT se revisa únicamente desde julio de 2025.</li>
            <li>Declaración anual: del 1 al 7 de abril y de mayo (por omisión, 7:00); abril para personas morales y mayo para personas físicas.</li>
            <li>Contabilidad electrónica: días 8 a 12 (por omisión, 7:00), solo con las empresas sin un intento exitoso ese mes.</li>
        </ul>
    </li>
    <li><strong>Reglas de");
// Continues the Reglas de heading from the previous piece. The schedule note says two jobs set for
// the same hour share one queue, so the second waits for the first.
WriteLiteral(@" los portales:</strong> entran con la e.firma de cada empresa, una tras otra y con una pausa entre empresa y empresa. Todos comparten una sola fila de trabajo: si dos horas coinciden, el segundo espera al primero. Un intento fallido no se repite en el momento; lo decide la programación (otro día) o una persona.</li>
    <li><strong>Revisión semanal de pendientes:</strong> una vez por semana, al día y hora que elijas (por omisión, domingo 6:00), evalúa todas las fuentes de pendientes de las empresas activas, incluida la contabilización, para la que lee la base de CONTPAQi de cada empresa.</li>
    <li><strong>Consulta semanal del Visor SAT:</strong> al día y hora que elijas (por omisión, lunes 7:00) consulta el resumen de facturas y la nómina de las empresas activas con e.firma que no tengan una consulta limpia en los últimos 6 días.</li>
    <li><strong>Lista 69-B (EFOS):</strong> se baja cada lunes a las 6:00 (hora de México); esa hora no se puede cambiar. Aquí solo cambias la dirección de donde se baja: ");
// class=""h6"" is how a double quote is written inside a verbatim string. The output reads
// class="h6", matching the other headings.
WriteLiteral(@"debe empezar con http:// o https:// y no pasar de 500 caracteres.</li>
    <li><strong>Pendientes recurrentes:</strong> cada día, a la hora que elijas (por omisión, 6:00), Despacho crea los pendientes recurrentes que ya entraron en su anticipación.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li><strong>Nombre de los archivos descargados:</strong> marca qué campos del CFDI forman el nombre del XML y del PDF (RFC emisor, RFC receptor, serie, folio, UUID, tipo de comprobante y estatus) y ordénalos con las flechas; el ejemplo de abajo se actualiza en vivo. Los campos se unen con guion bajo y se omiten los que el CFDI trae vacíos (por ejemplo, la serie). Los caracteres raros se reemplazan por guion. El estatus sale como Vigente o Cancelado.</li>
    <li><strong>Valores del INFONAVIT:</strong> captura la UMI y el seguro de daños con su fecha inicial y, si ya la sabes, la final. Los rangos de un mismo concepto no pueden traslaparse. Al guardar, se vuelven a revisar las empresas que ya tienen");
// The last piece closes the list. Its notes, that the UUID is always appended to file names and
// that an hour already past today starts on the next due date, are display text only.
WriteLiteral(@" avisos del INFONAVIT. La UMI cambia cada enero: captúrala cuando el INFONAVIT la publique.</li>
    <li><strong>Conexión a SQL Server, correo de avisos y facilidades fiscales</strong> tienen su propia página; las tarjetas de Otras configuraciones te llevan a ellas. La conexión a SQL Server solo aparece en instalaciones hechas con el instalador.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>El UUID siempre va en el nombre del archivo: aunque lo desmarques, se agrega al final.</li>
    <li>Si cambias una hora a una que ya pasó hoy, el cambio rige desde la siguiente fecha que le toque; no se ejecuta de inmediato.</li>
    <li>Pocos accesos por día: tras unos seis, el SAT y el Buzón IMSS se ponen lentos. Evita amontonar documentos de portal a la misma hora.</li>
</ul>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled by the view activator before rendering. The null-forgiving default only
        /// suppresses the nullable warning.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Url could build page links, but the card links described in the text are not produced
        /// here.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}


#pragma warning restore 1591
