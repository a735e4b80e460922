using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>El mes visto en cada celda, con sus documentos y su ayuda.</summary>
public sealed record CeldaMes(
    int Mes, TipoCelda Tipo, string Texto, TonoCelda Tono,
    IReadOnlyList<DocumentoCelda> Documentos, string? Ayuda, string? UrlDiagnostico = null);

/// <summary>El estado vivo de una celda: texto, tono y ayuda.</summary>
public sealed record EstadoVivo(string Texto, TonoCelda Tono, string? Ayuda = null);
