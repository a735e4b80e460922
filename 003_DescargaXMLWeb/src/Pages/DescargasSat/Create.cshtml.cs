namespace DescargaXML.Web.Pages.DescargasSat;

/// <summary>Lo que el JobDescargaSat sabe hacer, hoy: CFDI del Web Service y retenciones
/// del portal.</summary>
public enum ServicioDescarga
{
    /// <summary>
    /// The ContenidoDescarga choice applies only to Cfdi. Retenciones comes from the portal, not
    /// the Web Service.
    /// </summary>
    Cfdi,
    Retenciones,
}

/// <summary>Qué de cada CFDI se baja, para el servicio de CFDI.</summary>
public enum ContenidoDescarga
{
    /// <summary>El XML completo: lleva la información fiscal. Es la opción con todo.</summary>
    Xml,

    /// <summary>El archivo MetadatosCfdis.txt: datos sin la información fiscal.</summary>
    Metadatos,
    }
