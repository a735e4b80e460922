namespace DescargaXML.Certificados.Logica;

/// <summary>El sitio de IIS que atiende la herramienta y su ruta física (null si IIS no la dio).</summary>
public sealed record SitioElegido(string Nombre, string? Ruta);
