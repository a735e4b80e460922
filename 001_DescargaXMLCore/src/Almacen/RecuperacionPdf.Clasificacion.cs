using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Almacen;

public sealed partial class RecuperacionPdf
{
    /// <summary>
    /// El documento del portal que entrega el archivo, con su ejercicio y periodo, y si todavía se puede
    /// volver a pedir: hace falta el registro que lo usa; de la opinión sólo se obtiene la del mes en
    /// curso y de la constancia sólo la vigente; lo que el plazo de conservación volvería a borrar no
    /// se pide.
    /// </summary>
    private static PdfFaltante Clasificar(int archivoId, TipoArchivoAlmacen tipo, string carpeta, Dueno? dueno,
        DateOnly hoy, int mesActual, DateOnly? limitePlazo)
    {
        var documento = tipo switch
        {
            TipoArchivoAlmacen.DeclaracionMensual => TipoDocumentoPortalSat.DeclaracionMensual,
            TipoArchivoAlmacen.DeclaracionAnual => TipoDocumentoPortalSat.DeclaracionAnual,
            TipoArchivoAlmacen.Diot => TipoDocumentoPortalSat.Diot,
            TipoArchivoAlmacen.ContabilidadElectronica => TipoDocumentoPortalSat.ContabilidadElectronica,
            TipoArchivoAlmacen.OpinionSat => TipoDocumentoPortalSat.Opinion,
            TipoArchivoAlmacen.OpinionImss => TipoDocumentoPortalSat.OpinionImss,
            TipoArchivoAlmacen.Constancia => TipoDocumentoPortalSat.Constancia,
            TipoArchivoAlmacen.BuzonTributario => TipoDocumentoPortalSat.BuzonTributario,
            TipoArchivoAlmacen.VisorNomina => TipoDocumentoPortalSat.VisorSat,
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de archivo sin documento del portal."),
        };
        var mesCarpeta = RutasAlmacen.MesDeCarpeta(carpeta);

        // Opiniones, constancias y buzón no van por ejercicio; lo demás toma el del registro o, sin
        // él, el de la carpeta.
        int? ejercicio = documento is TipoDocumentoPortalSat.Opinion or TipoDocumentoPortalSat.OpinionImss
            or TipoDocumentoPortalSat.Constancia or TipoDocumentoPortalSat.BuzonTributario
            ? null
            : dueno?.Ejercicio ?? mesCarpeta.Year;
        int? periodo = documento is TipoDocumentoPortalSat.DeclaracionMensual or TipoDocumentoPortalSat.Diot
            ? dueno?.Periodo
            : null;

        var recuperable = dueno is not null && documento switch
        {
            TipoDocumentoPortalSat.Opinion or TipoDocumentoPortalSat.OpinionImss => dueno.Mes == mesActual,
            TipoDocumentoPortalSat.Constancia => dueno.MasReciente,
            TipoDocumentoPortalSat.DeclaracionMensual or TipoDocumentoPortalSat.Diot => periodo is not null,
            _ => true,
        };
        // La constancia vigente nunca se borra por plazo.
        if (recuperable && limitePlazo is { } limite && mesCarpeta < limite && dueno?.MasReciente != true)
            recuperable = false;

        return new PdfFaltante(archivoId, tipo, documento, ejercicio, periodo, recuperable);
    }
}
