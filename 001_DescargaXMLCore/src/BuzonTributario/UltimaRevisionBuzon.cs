using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>Último intento de sincronización del buzón: falle o no, aquí hay constancia.</summary>
public sealed record UltimaRevisionBuzon(
    DateTime                CreadoUtc,
    EstadoIntentoPortalSat  Estado,
    string?                 Mensaje,
    bool                    PidioFirmar);
