/*
 * Turns the IVA domain enums into the Spanish labels used on screen and in shared explanations,
 * plus a fixed legal notice. Each label comes from a switch expression. Its discard arm supplies
 * the label for any value without an arm of its own, so an unmapped value still gets a label and
 * nothing throws.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

// Las palabras con que se le enseña el criterio a otra persona, y con que la
// pantalla se explica. Juntas aquí para que no se digan diferente en dos sitios.
public static class TextosIva
{
    /// <summary>
    /// A const string, so it is copied into calling code when that code is compiled.
    /// </summary>
    public const string AvisoLegal =
        "Este cálculo se hizo con la información cargada en Control Agent. " +
        "En ninguna forma sustituye la revisión de un contador.";

    /// <summary>
    /// Gravado has no arm of its own: it and any other unlisted DestinoIva value read "Gravado".
    /// </summary>
    public static string Destino(DestinoIva d) => d switch
    {
        DestinoIva.Exento => "Exento",
        DestinoIva.UsoComun => "Uso común",
        DestinoIva.Porcentaje => "Porcentaje fijo",
        _ => "Gravado"
    };

    public static string Metodo(MetodoIva m) => m switch
    {
        MetodoIva.ProporcionMensual => "Proporción mensual (art. 5 fr. V)",
        MetodoIva.FactorAnual => "Factor anual (art. 5-B)",
        _ => "Todo acreditable"
    };

    /// <summary>
    /// Every TratamientoNotaPpd except the two named ones reads "Considerar".
    /// </summary>
    public static string Tratamiento(TratamientoNotaPpd t) => t switch
    {
        TratamientoNotaPpd.NoConsiderar => "No considerar",
        TratamientoNotaPpd.SoloParteCobrada => "Solo la parte cobrada",
        _ => "Considerar"
    };

    /// <summary>
    /// An aviso type without its own arm shows the generic "Aviso" instead of failing, so a missing
    /// label stays visible but harmless.
    /// </summary>
    public static string TipoAviso(TipoAvisoIva t) => t switch
    {
        TipoAvisoIva.SinTipoCambio => "Sin tipo de cambio",
        TipoAvisoIva.PagoNoProporcional => "IVA del pago no proporcional",
        TipoAvisoIva.FacturaNoDescargada => "Factura relacionada no descargada",
        TipoAvisoIva.Pago10SinDesglose => "Pago sin desglose de IVA",
        TipoAvisoIva.NotaSinFactura => "Nota sin factura relacionada",
        TipoAvisoIva.NotaSobrePpdSinRep => "Nota sobre PPD sin REP",
        TipoAvisoIva.SaldoPpdNoCuadra => "Saldo del REP no cuadra",
        TipoAvisoIva.CompensacionSinDecidir => "Notas por compensación sin decidir",
        TipoAvisoIva.DestinoIncompatible => "Destino del IVA incompatible con el método",
        TipoAvisoIva.SinActividadesParaFactor => "Sin actividades para calcular el factor",
        TipoAvisoIva.ArrastreIncompleto => "Arrastre incompleto",
        TipoAvisoIva.FactorAnualBloqueado => "Factor anual bloqueado",
        TipoAvisoIva.LlegadasTarde => "CFDI que llegaron después del cierre",
        TipoAvisoIva.MesAnteriorCambio => "El mes anterior cambió",
        TipoAvisoIva.DescargasIncompletas => "Descargas incompletas del mes",
        TipoAvisoIva.CombustibleLeidoTrasCierre => "Combustible leído después del cierre",
        TipoAvisoIva.FactorFueraDeRango => "Proporción fuera de rango",
        TipoAvisoIva.PedimentoSinImporte => "Pedimento sin importe",
        TipoAvisoIva.PedimentoTrasCierre => "Pedimento fuera del cierre",
        TipoAvisoIva.EquivalenciaInvalida => "Equivalencia inválida en el pago",
        TipoAvisoIva.SaldoAFavorNegativo => "Saldo a favor negativo",
        _ => "Aviso"
    };
}
