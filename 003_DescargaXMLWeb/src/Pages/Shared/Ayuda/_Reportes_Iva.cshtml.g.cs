namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Reportes_Iva.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Reportes_Iva : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"<p>
    IVA trasladado y acreditable por mes, en flujo de efectivo, sin
    decisiones por CFDI. Es la vista rápida; para destinos, factor,
    retenciones y cierre del mes usa la Determinación de IVA.
</p>

<h3 class=""h6"">Cómo se calcula</h3>
<ul>
    <li><strong>Qué entra:</strong> facturas y notas de crédito PUE (o sin
        método de pago) y complementos de pago. Las PPD no aparecen: su IVA
        entra con el REP. Los CFDI cancelados, los traslados (T) y las
        nóminas (N) no cuentan.</li>
    <li><strong>En qué mes cuenta cada uno:</strong> los complementos de
        pago, en el mes de su fecha de pago (o el de emisión si no la
        traen); las facturas y notas, en el mes de su emisión.</li>
    <li><strong>Trasladado y acreditable:</strong> trasladado es el IVA de lo
        que tu empresa emitió; acreditable, el de lo que recibió. Los
        recibidos que una regla etiquetó ""No deducible"" (Administrar reglas)
        no suman al acreditable.</li>
    <li><strong>Notas de crédito:</strong> restan del IVA neto y de la base
        neta, y salen en su propia columna. Con ""Considerar notas de
        crédito"" apagado, las notas quedan fuera de todo.</li>
    <li><strong>IVA de importación:</strong> es el IVA de los pedimentos que
        la Determinación de IVA suma al acreditable, y sale de ella: se
        cuentan los pedimentos incluidos, en el mes en que se aplican, con su
        destino y su porcentaje. En un mes cerrado, la cifra es la del cierre.
        Los filtros de forma de pago, uso del CFDI y contraparte no la
        cambian. Con ""Incluir IVA de importación"" apagado, la columna no
        aparece y la diferencia no la resta.</li>
    <li><strong>IVA de pagos:</strong> es el IVA que declara cada
        complemento de pago, tal como viene. Si un proveedor repite en cada
        parcialidad los impuestos de toda la factura, el IVA de pagos sale
        inflado. La Determinación de IVA sí compara ese IVA contra el
        proporcional de la factura.</li>
    <li><strong>Moneda extranjera:</strong> se convierte con el tipo de
        cambio del propio CFDI. Si no lo trae, no se suma y aparece un aviso
        arriba de la tabla.</li>
    <li><strong>Tasa 0 y exento:</strong> solo tienen base, no IVA. El IEPS,
        el IVA retenido y el ISR retenido van en columnas aparte.</li>
    <li><strong>Diferencia</strong> es IVA neto trasladado menos IVA neto
        acreditable y, con la casilla marcada, menos el IVA de importación.
        Las retenciones no entran en ella.</li>
</ul>

<h3 class=""h6"">Lo que puedes hacer</h3>
<ul>
    <li>Los filtros de este reporte son forma de pago, uso del CFDI y la
        contraparte (cliente o proveedor), que se busca escribiendo 3 letras
        del nombre o del RFC y pulsando Filtrar. El método de pago, el tipo
        de comprobante y el estatus son fijos y no se pueden cambiar.</li>
    <li>En la lista de CFDI de una cifra, el buscador filtra al momento por
        RFC, nombre, folio o UUID. No cambia los filtros, las cifras ni los
        subtotales. Mientras haya texto, ""Seleccionar todos"" marca solo lo
        visible y ""Aplicar a todos los filtrados"" se desactiva: vacía la
        búsqueda para aplicar a toda la lista.</li>
    <li>""Bases de IVA"" (segunda tabla) muestra el mismo mes por base: 16
        %, 8 %, otras tasas, tasa 0 y exenta, menos la base de las
        notas.</li>
    <li>El Excel y el PDF traen las dos tablas; el Excel suma una hoja con el
        detalle de cada CFDI incluido, donde los excluidos por ""No
        deducible"" vienen marcados.</li>
</ul>

<h3 class=""h6"">Ten en cuenta</h3>
<ul>
    <li>Cuando elijas varias empresas, cada una sale en su propio renglón por
        mes.</li>
    <li>No es la declaración: no aplica proporción de acreditamiento, saldo a
        favor ni retenciones diferidas. Revisa el mes en la Determinación de
        IVA antes de declarar.</li>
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
