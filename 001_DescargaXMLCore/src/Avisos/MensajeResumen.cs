namespace DescargaXML.Core.Avisos;

/// <summary>El correo del resumen de avisos de un usuario.</summary>
public static class MensajeResumen
{
    public static MensajeCorreo Armar(ResumenAvisos r, string url)
        => new(r.Correo, r.Nombre, TextosAvisos.Asunto(r),
            PlantillaResumenHtml.Html(r, url), PlantillaResumenTexto.Texto(r, url), TextosAvisos.VistaPrevia(r));
}
