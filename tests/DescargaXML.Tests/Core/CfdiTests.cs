/*
 * Runs CfdiParser over the CfdiDePrueba fixture and checks the header fields, the totals, which
 * voucher types keep their concepts, and that bad input raises FormatException.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Tests.Core;

public class CfdiTests
{
    [Fact]
    public void ElCfdiSeLeeConSusImpuestosYSoloIngresoEgresoYTrasladoGuardanConceptos()
    {
        var ingreso = CfdiParser.Parse(new MemoryStream(CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-000000000001")));

        // The fixture's UUID is lowercase and comes back uppercase, so the parsed Uuid is
        // normalized.
        Assert.Equal(("AB12CD34-0000-4000-8000-000000000001", "EMP010101AAA", "CLI010101AAA", "G03"),
            (ingreso.Uuid, ingreso.RfcEmisor, ingreso.RfcReceptor, ingreso.UsoCfdi));
        Assert.Equal((1000m, 1160m, (decimal?)160m), (ingreso.Subtotal, ingreso.Total, ingreso.ImpuestosTrasladados));
        var concepto = Assert.Single(ingreso.Conceptos!);
        Assert.Equal(("43211503", 2m, 1000m), (concepto.ClaveProdServ, concepto.Cantidad, concepto.Importe));

        foreach (var tipo in new[] { "E", "T" })
            Assert.Single(CfdiParser.Parse(new MemoryStream(CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-000000000002", tipo))).Conceptos!);
        // Type N gets an empty concept list even though its XML carries the same concept that
        // types E and T keep.
        Assert.Empty(CfdiParser.Parse(new MemoryStream(CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-000000000003", "N"))).Conceptos!);

        // Both a malformed UUID and a root that is not a Comprobante must be rejected with
        // FormatException.
        Assert.Throws<FormatException>(() => CfdiParser.Parse(new MemoryStream(CfdiDePrueba.Xml("no-es-uuid"))));
        Assert.Throws<FormatException>(() => CfdiParser.Parse(new MemoryStream("<Otro/>"u8.ToArray())));
    }
}
