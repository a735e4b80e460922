using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>El documento que respalda una celda de la tabla. La fecha de la ayuda se muestra en la hora de
/// MÉXICO (la del SAT), igual que el resto de la pantalla.</summary>
public sealed record DocumentoCelda(
    int Id, string Texto, TonoCelda Tono, DateTime DescargadaUtc, string? Folio,
    OrigenLote Origen, string? Valor = null, string? PedidoPor = null)
{
    /// <summary>
    /// A fixed culture keeps the "/" and ":" in the date format literal whatever the server's
    /// culture. The time is converted to Mexico's before formatting, so it never shows UTC.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>El globito que explica de dónde salió el documento: cuándo quedó descargado, su valor, su
    /// folio y quién lo trajo — Automática, Subida, la IA (y quién se lo pidió, si se registró) o Manual.</summary>
    public string? Ayuda => string.Join(" · ", new[]
    {
        "Descargada el " + HoraMexico.DesdeUtc(DescargadaUtc).ToString("dd/MM/yyyy HH:mm", Es),
        string.IsNullOrWhiteSpace(Valor) ? null : Valor,
        string.IsNullOrWhiteSpace(Folio) ? null : "Folio " + Folio,
        Origen == OrigenLote.Automatico ? "Automática"
            : Origen == OrigenLote.Subido ? "Subida en Subir documentos"
            : Origen == OrigenLote.Ia
                ? string.IsNullOrWhiteSpace(PedidoPor) ? "Vía IA" : "Vía IA (pidió " + PedidoPor + ")"
            : "Manual",
    }.Where(x => x is not null));
}
