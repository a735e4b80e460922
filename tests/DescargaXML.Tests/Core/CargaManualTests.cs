using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Core;

public class CargaManualTests
{
    [Fact]
    public void CadaTipoDeDocumentoPideSusDatos()
    {
        Assert.Equal(["tipo de documento"], CamposObligatorios.Faltantes(new DatosDocumento { Fecha = DateTime.Today }));
        Assert.Equal(["fecha", "documento de la declaración", "número de operación", "ejercicio", "periodo", "importe a cargo válido"],
            CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.Diot, NumeroOperacion = " ", ImporteACargo = -1m }));
        // La anual no lleva periodo; sin importe no falta el importe.
        Assert.Equal(["documento de la declaración"], CamposObligatorios.Faltantes(new DatosDocumento
        {
            Tipo = TipoDocumentoCargado.DeclaracionAnual, Fecha = DateTime.Today, NumeroOperacion = "123", Ejercicio = 2024,
        }));
        Assert.Equal(["folio", "tipo de acuse", "estatus", "tipo de archivo", "ejercicio", "periodo"],
            CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.AcuseContabilidad, Fecha = DateTime.Today }));
        Assert.Equal(["sentido"], CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.OpinionImss, Fecha = DateTime.Today }));
        Assert.Empty(CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.Constancia, Fecha = DateTime.Today }));
    }
}
