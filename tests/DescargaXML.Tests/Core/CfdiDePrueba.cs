/*
 * Builds UTF-8 byte arrays of small stamped CFDI 4.0 documents for the tests to wrap in a
 * MemoryStream for CfdiParser or to save into a file store. Each document is one interpolated raw
 * string, so only the parameters vary. The RFCs, amounts and certificate fields are constants that
 * other tests assert against. Pago builds a payment voucher (type P, currency XXX, zero totals)
 * whose Pagos 2.0 complement pays 580 of the invoice named by uuidFactura: 500 base plus 80 VAT at
 * 16 %. That leaves 1160 − 580 = 580 unpaid, which matches the 1160 total that Xml produces, so
 * the two fixtures can be paired.
 */
using System.Text;

namespace DescargaXML.Tests.Core;

/// <summary>Un CFDI 4.0 de ingreso timbrado, con un concepto con IVA al 16 %.</summary>
public static class CfdiDePrueba
{
    /// <summary>
    /// The uuid goes verbatim into the TimbreFiscalDigital UUID, so a test can pass a malformed
    /// value to reach the parser's error path. tipo only replaces TipoDeComprobante, so an "N", "E"
    /// or "T" voucher still carries the same concept and taxes. FormaPago follows metodo: "PPD"
    /// gives "99" and any other value gives "03". The figures agree with each other: 2 × 500 = 1000
    /// subtotal, 16 % of 1000 = 160 transferred VAT, and 1000 + 160 = 1160 total. The raw literal
    /// drops the indentation up to its closing quotes, and GetBytes adds no byte-order mark, so the
    /// bytes begin with the XML declaration.
    /// </summary>
    public static byte[] Xml(string uuid, string tipo = "I", string metodo = "PUE") => Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="utf-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital"
            Version="4.0" Serie="A" Folio="15" Fecha="2025-03-04T10:00:00" FormaPago="{(metodo == "PPD" ? "99" : "03")}" SubTotal="1000.00" Moneda="MXN"
            Total="1160.00" TipoDeComprobante="{tipo}" Exportacion="01" MetodoPago="{metodo}" LugarExpedicion="64000"
            NoCertificado="00001000000500000001" Sello="c2VsbG8=">
          <cfdi:Emisor Rfc="EMP010101AAA" Nombre="EMPRESA DEMO" RegimenFiscal="601"/>
          <cfdi:Receptor Rfc="CLI010101AAA" Nombre="CLIENTE DEMO" DomicilioFiscalReceptor="64000" RegimenFiscalReceptor="601" UsoCFDI="G03"/>
          <cfdi:Conceptos>
            <cfdi:Concepto ClaveProdServ="43211503" Cantidad="2" ClaveUnidad="H87" Unidad="Pieza" Descripcion="Computadora portatil"
                ValorUnitario="500.00" Importe="1000.00" ObjetoImp="02">
              <cfdi:Impuestos>
                <cfdi:Traslados>
                  <cfdi:Traslado Base="1000.00" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="160.00"/>
                </cfdi:Traslados>
              </cfdi:Impuestos>
            </cfdi:Concepto>
          </cfdi:Conceptos>
          <cfdi:Impuestos TotalImpuestosTrasladados="160.00">
            <cfdi:Traslados>
              <cfdi:Traslado Base="1000.00" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="160.00"/>
            </cfdi:Traslados>
          </cfdi:Impuestos>
          <cfdi:Complemento>
            <tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="2025-03-04T10:05:00" RfcProvCertif="SAT970701NN3"
                SelloCFD="c2VsbG9DRkRkZWxDb21wcm9iYW50ZQ==" NoCertificadoSAT="00001000000500000002" SelloSAT="c2VsbG9TQVQ="/>
          </cfdi:Complemento>
        </cfdi:Comprobante>
        """);

    /// <summary>Un complemento de Pagos 2.0 que abona 580 de la factura dada, con IVA trasladado 80 y
    /// retenciones de ISR 50 e IVA 53.33.</summary>
    public static byte[] Pago(string uuid, string uuidFactura) => Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="utf-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:pago20="http://www.sat.gob.mx/Pagos20"
            xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Serie="P" Folio="1" Fecha="2025-03-20T10:00:00"
            SubTotal="0" Moneda="XXX" Total="0" TipoDeComprobante="P" Exportacion="01" LugarExpedicion="64000"
            NoCertificado="00001000000500000001" Sello="c2VsbG8=">
          <cfdi:Emisor Rfc="EMP010101AAA" Nombre="EMPRESA DEMO" RegimenFiscal="601"/>
          <cfdi:Receptor Rfc="CLI010101AAA" Nombre="CLIENTE DEMO" DomicilioFiscalReceptor="64000" RegimenFiscalReceptor="601" UsoCFDI="CP01"/>
          <cfdi:Conceptos>
            <cfdi:Concepto ClaveProdServ="84111506" Cantidad="1" ClaveUnidad="ACT" Descripcion="Pago" ValorUnitario="0" Importe="0" ObjetoImp="01"/>
          </cfdi:Conceptos>
          <cfdi:Complemento>
            <pago20:Pagos Version="2.0">
              <pago20:Totales TotalRetencionesIVA="53.33" TotalRetencionesISR="50.00" TotalTrasladosBaseIVA16="500.00"
                  TotalTrasladosImpuestoIVA16="80.00" MontoTotalPagos="580.00"/>
              <pago20:Pago FechaPago="2025-03-20T00:00:00" FormaDePagoP="03" MonedaP="MXN" TipoCambioP="1" Monto="580.00">
                <pago20:DoctoRelacionado IdDocumento="{uuidFactura}" MonedaDR="MXN" EquivalenciaDR="1" NumParcialidad="1"
                    ImpSaldoAnt="1160.00" ImpPagado="580.00" ImpSaldoInsoluto="580.00" ObjetoImpDR="02">
                  <pago20:ImpuestosDR>
                    <pago20:TrasladosDR>
                      <pago20:TrasladoDR BaseDR="500.00" ImpuestoDR="002" TipoFactorDR="Tasa" TasaOCuotaDR="0.160000" ImporteDR="80.00"/>
                    </pago20:TrasladosDR>
                  </pago20:ImpuestosDR>
                </pago20:DoctoRelacionado>
                <pago20:ImpuestosP>
                  <pago20:RetencionesP>
                    <pago20:RetencionP ImpuestoP="001" ImporteP="50.00"/>
                    <pago20:RetencionP ImpuestoP="002" ImporteP="53.33"/>
                  </pago20:RetencionesP>
                  <pago20:TrasladosP>
                    <pago20:TrasladoP BaseP="500.00" ImpuestoP="002" TipoFactorP="Tasa" TasaOCuotaP="0.160000" ImporteP="80.00"/>
                  </pago20:TrasladosP>
                </pago20:ImpuestosP>
              </pago20:Pago>
            </pago20:Pagos>
            <tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="2025-03-20T10:05:00" RfcProvCertif="SAT970701NN3"
                SelloCFD="c2VsbG9DRkRkZWxDb21wcm9iYW50ZQ==" NoCertificadoSAT="00001000000500000002" SelloSAT="c2VsbG9TQVQ="/>
          </cfdi:Complemento>
        </cfdi:Comprobante>
        """);
}
