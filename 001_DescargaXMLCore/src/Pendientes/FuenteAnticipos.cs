using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Anticipos;
using System.Globalization;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Fuente Pendientes · Anticipos. Encuentra los anticipos mal aplicados o sin terminar
/// con el mismo motor del reporte Anticipos (<see cref="ReporteAnticipos"/>) y crea un pendiente
/// por cada anticipo que NO queda Cerrado.
///
/// Periodo: desde el 1 de enero del primer ejercicio de la ventana hasta hoy.
/// </summary>
public sealed class FuenteAnticipos : IFuentePendientes
{
    // Días sin moverse a partir de los cuales un anticipo sin estado fuerte pasa a severidad media.
    private const int DiasSinAplicarMedia = 90;

    private readonly AppDbContext _db;

    public FuenteAnticipos(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Pendientes de anticipos.</summary>
    public FuentePendientes Fuente => FuentePendientes.Anticipos;

    /// <summary>
    /// Genera el reporte de Anticipos sobre el periodo y devuelve un pendiente por
    /// cada anticipo sin cerrar de las dos secciones (Emitidas y Recibidas).
    /// </summary>
    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa,
        DateOnly hoyMexico,
        CancellationToken ct)
    {
        // The period runs from 1 January of the window's first fiscal year up to today at 00:00,
        // for this company only.
        var parametros = new ParametrosAnticipos(
            [empresa.Id],
            new DateTime(VentanaPendientes.PrimerEjercicio(hoyMexico), 1, 1),
            hoyMexico.ToDateTime(TimeOnly.MinValue),
            SeleccionLista.Todas);

        var resultado = await new ReporteAnticipos(_db).GenerarAsync(parametros, ct);

        var detectados = new List<PendienteDetectado>();
        // Each section is paired with its issued flag so received advances get the lower severity
        // in SeveridadPara.
        foreach (var (seccion, emitida) in new[] { (resultado.Emitidas, true), (resultado.Recibidas, false) })
        {
            // Only closed advances are skipped, so an empty report gives an empty list.
            foreach (var a in seccion.Anticipos.Where(a => a.Estado != EstadoAnticipo.Cerrado))
            {
                // The UUID is upper-cased so the same advance keeps one key whatever case the
                // invoice used.
                detectados.Add(new PendienteDetectado(
                    TipoPendiente.AnticipoPorCompletar,
                    Clave: "Anticipo-" + a.Uuid.ToUpperInvariant(),
                    Ejercicio: a.Fecha.Year,
                    Periodo: a.Fecha.Month,
                    Severidad: SeveridadPara(a, emitida),
                    Motivo: Motivo(a),
                    Enlace: $"/Reportes/Anticipos?Filtrado=true&EmpresaIds={empresa.Id}&Uuid={Uri.EscapeDataString(a.Uuid)}",

                    // Sin aplicar o aplicado en parte no llevan fecha límite; en los demás
                    // estados solo hay fecha límite cuando existe una primera aplicación.
                    Vencimiento: a.Estado is EstadoAnticipo.SinAplicar or EstadoAnticipo.AplicadoParcialmente
                        || a.PrimeraAplicacion is null
                            ? null
                            : VentanaPendientes.Dia17DelMesSiguiente(DateOnly.FromDateTime(a.PrimeraAplicacion.Value))));
            }
        }

        return detectados;
    }

    /// <summary>
    /// Sin aplicar o los importes no cuadran son alta; aplicado en parte es media; el resto es
    /// media con más de 90 días sin moverse y baja si no. Recibidas baja un nivel.
    /// </summary>
    public static SeveridadPendiente SeveridadPara(AnticipoEstadoCuenta a, bool emitida)
    {
        var fuerte = a.Estado switch
        {
            EstadoAnticipo.SinAplicar or EstadoAnticipo.ImportesNoCuadran => SeveridadPendiente.Alta,
            EstadoAnticipo.AplicadoParcialmente => SeveridadPendiente.Media,
            _ => a.Dias > DiasSinAplicarMedia ? SeveridadPendiente.Media : SeveridadPendiente.Baja
        };

        // For received advances the level drops by one through enum arithmetic, so Alta becomes
        // Media. Baja is left as is so nothing is subtracted from it.
        return !emitida && fuerte != SeveridadPendiente.Baja
            ? fuerte - 1
            : fuerte;
    }

    /// <summary>
    /// Motivo concreto en lenguaje de dueño, recortado a 500 caracteres.
    /// </summary>
    public static string Motivo(AnticipoEstadoCuenta a)
    {
        // An empty series and folio fall back to the UUID so the text always names the invoice.
        var factura = a.SerieFolio.Length > 0 ? a.SerieFolio : a.Uuid;
        var contraparte = string.IsNullOrWhiteSpace(a.NombreContraparte)
            ? a.RfcContraparte
            : a.NombreContraparte + " (" + a.RfcContraparte + ")";

        // The default text speaks of mismatched amounts, so a new open state would get it too.
        var queFalta = a.Estado switch
        {
            EstadoAnticipo.SinAplicar => "falta la factura de ingreso con relación 07",
            EstadoAnticipo.FaltaEgreso => "falta el egreso con relación 07 a la factura " + a.FolioPrimeraAplicacion,
            EstadoAnticipo.AplicadoParcialmente => "aplicado en parte, falta aplicar " + a.Saldo.ToString("N2", CultureInfo.InvariantCulture) + " " + a.Moneda,
            _ => "los importes no cuadran: saldo " + a.Saldo.ToString("N2", CultureInfo.InvariantCulture) + " " + a.Moneda,
        };

        // The whole reason is cut to 500 characters.
        return TextoPendiente.Recortar(
            $"Anticipo {factura} de {contraparte}, {a.Total.ToString("N2", CultureInfo.InvariantCulture)} {a.Moneda}: {queFalta}",
            ReconciliadorPendientes.MaxMotivo);
    }
}
