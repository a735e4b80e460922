namespace DescargaXML.Core.Mcp;

/// <summary>Error registrado al cargar un XML, pese a ser vigente según añadidos.</summary>
/// <param name="Uuid">UUID del CFDI.</param>
/// <param name="Fecha">Fecha del registro.</param>
/// <param name="UltimoError">Último mensaje de error.</param>
/// <param name="Intentos">Número de intentos registrados.</param>
/// <param name="CfdiId">Id en <c>tblDXCfdis</c> cuando existe.</param>
public sealed record ErrorCargaAddMcp(string Uuid, DateTime Fecha, string UltimoError, int Intentos, int CfdiId);
