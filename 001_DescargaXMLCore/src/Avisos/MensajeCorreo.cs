namespace DescargaXML.Core.Avisos;

/// <summary>Un correo listo para enviar: destinatario, asunto, las dos versiones del cuerpo y el texto de vista previa.</summary>
public sealed record MensajeCorreo(
    string Para,
    string Nombre,
    string Asunto,
    string Html,
    string Texto,
    string VistaPrevia);
