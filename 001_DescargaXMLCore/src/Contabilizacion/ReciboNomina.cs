using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un recibo de nómina: un CFDI descargado junto con su Complemento Nomina parseado.
/// </summary>
public sealed record ReciboNomina(CfdiDescargado Cfdi, NominaCfdi Nomina);
