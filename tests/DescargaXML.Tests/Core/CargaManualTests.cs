/*
 * Checks the list of required fields CamposObligatorios.Faltantes reports for each document type.
 * It also checks that ServicioCargaManual reads a test accounting-receipt PDF and saves it even
 * though the receipt lacks a send-type line.
 */
using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Declaraciones;

namespace DescargaXML.Tests.Core;

public class CargaManualTests
{
    [Fact]
    public void CadaTipoDeDocumentoPideSusDatos()
    {
        // With no type, only the type is reported, so no type-specific field is checked.
        Assert.Equal(["tipo de documento"], CamposObligatorios.Faltantes(new DatosDocumento { Fecha = DateTime.Today }));
        // A blank NumeroOperacion of " " counts as missing, and an amount of -1 is reported as an
        // invalid amount. The list comes in a fixed order.
        Assert.Equal(["fecha", "documento de la declaración", "número de operación", "ejercicio", "periodo", "importe a cargo válido"],
            CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.Diot, NumeroOperacion = " ", ImporteACargo = -1m }));
        // La anual no lleva periodo; sin importe no falta el importe.
        Assert.Equal(["documento de la declaración"], CamposObligatorios.Faltantes(new DatosDocumento
        {
            Tipo = TipoDocumentoCargado.DeclaracionAnual, Fecha = DateTime.Today, NumeroOperacion = "123", Ejercicio = 2024,
        }));
        // An accounting receipt with only a date reports its six own fields.
        Assert.Equal(["folio", "tipo de acuse", "estatus", "tipo de archivo", "ejercicio", "periodo"],
            CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.AcuseContabilidad, Fecha = DateTime.Today }));
        // An IMSS opinion needs only the sentido, and a constancia needs nothing beyond the date.
        Assert.Equal(["sentido"], CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.OpinionImss, Fecha = DateTime.Today }));
        Assert.Empty(CamposObligatorios.Faltantes(new DatosDocumento { Tipo = TipoDocumentoCargado.Constancia, Fecha = DateTime.Today }));
    }

    [Fact]
    public async Task UnAcuseDeContabilidadSinTipoDeEnvioSeGuardaConElTipoVacio()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        db.Empresas.Add(new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" });
        db.SaveChanges();
        // The PDF holds these text lines, with no send-type line among them.
        var pdf = PdfDePrueba.Renglones("Acuse de Recibo de Contabilidad Electronica", "Folio: 1234567890",
            "RFC del Contribuyente: EMP010101AAA", "Periodo: 2024 - 6", "Nombre del Archivo: EMP010101AAA202406BN.xml",
            "Estatus: Recibido", "Fecha y Hora de Recepcion: 2024-07-10 10:00:00");
        var servicio = new ServicioCargaManual(db, TimeProvider.System, new ServicioObligaciones(db, TimeProvider.System));
        var renglon = await servicio.LeerAsync(0, "acuse.pdf", pdf, default);
        // Sin el tipo de envío tampoco se lee el tipo de archivo: lo elige el usuario.
        renglon.Datos.TipoArchivo = TipoArchivoContabilidad.Balanza;

        var r = await servicio.GuardarAsync(renglon, pdf, "admin", default);

        Assert.True(r.Guardado, r.Mensaje);
        // AsEnumerable comes before building the tuple because EF Core does not translate value
        // tuples in queries. The send type is stored as an empty string, not null.
        Assert.Equal(("1234567890", ""), db.EnviosContabilidad.AsEnumerable().Select(e => (e.Folio, e.TipoEnvio)).Single());
    }
}
