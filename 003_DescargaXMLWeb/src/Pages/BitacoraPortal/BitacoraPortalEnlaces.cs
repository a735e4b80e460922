using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.BitacoraPortal;

// Destino hacia la bitácora de una corrida: misma empresa y tipo, y el mes completo.
// El mes se toma en hora de México, no en UTC.

public static class BitacoraPortalEnlaces
{
    /// <summary>El mes civil de México en que cayó el intento, empresa y tipo fijados.</summary>
    public static string DelMes(int empresaId, TipoDocumentoPortalSat tipo, DateTime utc)
    {
        var mexico = HoraMexico.DesdeUtc(utc);
        var desde = new DateOnly(mexico.Year, mexico.Month, 1);
        // First of next month minus one day is the last day, so a February 2024 attempt links
        // 2024-02-01 to 2024-02-29.
        var hasta = desde.AddMonths(1).AddDays(-1);
        return $"{IndexModel.Ruta}?EmpresaIds={empresaId}&Tipo={tipo}&Desde={desde:yyyy-MM-dd}&Hasta={hasta:yyyy-MM-dd}";
    }
}
