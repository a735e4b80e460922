namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_IngresosDeclarados.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_IngresosDeclarados : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"<p>
    Pone, mes por mes, los ingresos que declaraste en el ISR de cada
    declaración mensual junto a lo que suman tus facturas de ingreso
    emitidas, y te muestra la diferencia.
</p>

<h3 class=""h6"">Cómo se calcula</h3>
<ul>
    <li><strong>Lado de la declaración:</strong> se lee del PDF de la
        declaración mensual que Control Agent ya bajó del portal del SAT
        (sección Ingresos): ingresos nominales facturados, conceptos a
        disminuir, adicionales, ingresos nominales y número de facturas
        vigentes. La lectura es automática; no necesitas hacer nada.</li>
    <li><strong>Lado de los XML:</strong> facturas de ingreso (tipo I) que
        tu empresa emitió, vigentes, en el mes de su emisión. Importe es el
        subtotal (sin IVA), en pesos con el tipo de cambio de cada CFDI. El
        total del mes se redondea a pesos sobre la suma, no por factura,
        igual que la declaración. Las facturas PPD cuentan completas al
        emitirse.</li>
    <li><strong>Qué declaración manda:</strong> en cada mes, la más reciente
        (normal o complementaria) que trae la sección de ISR. Una declaración
        de otro impuesto, sin esa sección, no tapa a la de ISR.</li>
    <li><strong>Diferencia</strong> es XML menos declaración. Cuando pasa de
        $1 se resalta y es un enlace a tus facturas del mes. Solo se
        calcula en los meses cuya declaración se pudo leer; el total de XML
        suma únicamente esos meses, para que el total cuadre.</li>
    <li><strong>Diferencia (XML − ingresos nominales):</strong> compara los
        mismos XML contra los ingresos nominales de la declaración
        (facturados, menos lo que disminuye y más lo adicional). Si pasa de
        $1, Control Agent abre un pendiente en Despacho para ese mes. Si la
        cifra cambia (una complementaria, un CFDI cancelado o uno nuevo), el
        pendiente anterior se cierra y se abre otro.</li>
    <li><strong>Resolución:</strong> ""Abierto"" lleva al pendiente en
        Despacho; ""Resuelto"" muestra la nota con que se explicó, debajo de
        la tabla, en ""Diferencias explicadas""; ""Sin evaluar"" quiere decir
        que la revisión de pendientes aún no pasa por ese mes.</li>
    <li><strong>Estados del mes:</strong> ""Sin declaración"", ""Sin PDF"" (la
        declaración existe pero no se ha bajado su PDF), ""Sin leer"",
        ""Sin sección de ISR"", ""No cuadra"" (el PDF trae la sección pero
        sus renglones no cuadran entre sí o no se pudo leer un importe). Los
        meses que aún no terminan aparecen con ""—"".</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li>Elige empresa y ejercicio; los ejercicios que aparecen son los que
        tienen declaraciones mensuales registradas.</li>
    <li>Pasa el cursor sobre el nombre del mes para ver el número de
        operación y la fecha de presentación de la declaración usada.</li>
    <li>La fila de facturas vigentes compara el número que declaró el SAT
        contra el de tus XML.</li>
    <li>Exporta a PDF o Excel la misma tabla; si hay diferencias en ingresos
        nominales, se agrega ""Diferencias explicadas"" con las notas.</li>
    <li>Explica una diferencia resolviendo su pendiente en Despacho: la nota
        que escribas aparece aquí.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Una diferencia no es necesariamente un error: puede deberse a facturas
        canceladas o emitidas después de declarar, o a XML que faltan por
        descargar. Si hay CFDI en moneda extranjera sin tipo de cambio, no se
        suman y el mes lo indica.</li>
    <li>Para personas físicas la lectura no está disponible: sus meses salen
        ""Sin leer: persona física"".</li>
    <li>Si una declaración mensual posterior de otro impuesto no tiene su
        PDF bajado, puede aparecer ""Sin PDF"" aunque la de ISR sí se haya
        leído.</li>
</ul>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
