using System.Text;

namespace DescargaXML.Tests.Core;

/// <summary>Un CFDI 4.0 de ingreso timbrado, con un concepto con IVA al 16 %.</summary>
public static class CfdiDePrueba
{
    public static byte[] Xml(string uuid, string tipo = "I") => Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="utf-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital"
            Version="4.0" Serie="A" Folio="15" Fecha="2025-03-04T10:00:00" FormaPago="03" SubTotal="1000.00" Moneda="MXN"
            Total="1160.00" TipoDeComprobante="{tipo}" Exportacion="01" MetodoPago="PUE" LugarExpedicion="64000"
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
}
