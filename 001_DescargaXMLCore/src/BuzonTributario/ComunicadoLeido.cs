namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Un comunicado leído del <c>acuseCOMUNICADO</c>.
/// </summary>
/// <param name="IdComunicado">Folio del comunicado.</param>
/// <param name="Tipo">Naturaleza del comunicado.</param>
/// <param name="Asunto">Asunto del comunicado.</param>
/// <param name="Cuerpo">Cuerpo del texto libre del comunicado.</param>
/// <param name="Fecha">Fecha-hora de notificación del comunicado.</param>
/// <param name="LeidoEnSat">true si el comunicado consta como leído en el SAT.</param>
public sealed record ComunicadoLeido(
    string IdComunicado,
    string Tipo,
    string Asunto,
    string Cuerpo,
    DateTime Fecha,
    bool LeidoEnSat);

/// <summary>Resultado de leer <c>acuseCOMUNICADO</c>.</summary>
/// <param name="Comunicados">Los que se han podido leer de forma segura.</param>
/// <param name="Ilegibles">Secciones de comunicado que NO se han podido leer, para poder contarlo.</param>
public sealed record ComunicadosLeidos(IReadOnlyList<ComunicadoLeido> Comunicados, int Ilegibles);
