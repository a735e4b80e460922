namespace DescargaXML.Core.BuzonTributario;

/// <summary>Una notificación del buzón tributario, tal como la lista la vista.</summary>
public sealed record NotificacionListada(
    int Id, string Folio, string Autoridad, string Acto,
    DateOnly FechaNotificacion, DateOnly? FechaSurteEfectos,
    bool TieneAviso, bool TieneActo, bool TieneAcuse);
