using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Ieps;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Revisa el IEPS de los CFDI emitidos y recibidos desde el primer ejercicio de la ventana de pendientes. Toma el
/// mismo <see cref="ReporteRevisionIeps"/> que usa la pantalla.
/// Enlaza a la fila del CFDI, no a la pantalla llena, para que el comando Revisar deje visible solo esa fila.
/// </summary>
public sealed class FuenteIeps : IFuentePendientes
{
    private readonly AppDbContext _db;

    public FuenteIeps(AppDbContext db)
    {
        _db = db;
    }

    public FuentePendientes Fuente => FuentePendientes.Ieps;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // The range runs from January 1 of the first window year to today at midnight.
        DateTime desde = new(VentanaPendientes.PrimerEjercicio(hoyMexico), 1, 1);
        DateTime hasta = hoyMexico.ToDateTime(TimeOnly.MinValue);
        var parametros = new ParametrosRevisionIeps([empresa.Id], desde, hasta, SeleccionLista.Todas, true);
        ResultadoRevisionIeps resultado = await new ReporteRevisionIeps(_db).GenerarAsync(parametros, ct);

        List<PendienteDetectado> lista = [];
        (SeccionRevisionIeps Seccion, bool Emitidas)[] secciones =
        [
            (resultado.Emitidas, true),
            (resultado.Recibidas, false)
        ];
        foreach ((SeccionRevisionIeps seccion, bool emitida) in secciones)
        {
            var errores = seccion.Renglones.Where(f => NombresRevisionIeps.EsError(f.Estado));
            foreach (RenglonRevisionIeps f in errores)
            {
                // The UUID is upper-cased in the reference, so one CFDI keeps a single key
                // whatever its casing.
                lista.Add(new PendienteDetectado(
                    TipoPendiente.IepsMalCalculado,
                    "Ieps-" + f.Uuid.ToUpperInvariant(),
                    f.Fecha.Year, f.Fecha.Month,
                    SeveridadPara(f.Estado, emitida),
                    Motivo(f),
                    $"/Reportes/Ieps?Filtrado=true&EmpresaIds={empresa.Id}&Uuid={Uri.EscapeDataString(f.Uuid)}",
                    VentanaPendientes.Dia17DelMesSiguiente(DateOnly.FromDateTime(f.Fecha))));
            }
        }
        return lista;
    }

    /// <summary>
    /// Los errores contra el listado son de severidad alta y los demás de severidad media; en las facturas
    /// recibidas la severidad baja un nivel.
    /// </summary>
    public static SeveridadPendiente SeveridadPara(EstadoRevisionIeps estado, bool emitida)
    {
        // Only the two errors against the listing count as high. Every other error state counts as
        // medium.
        SeveridadPendiente grave = estado is EstadoRevisionIeps.TasaIncompatibleListado or EstadoRevisionIeps.FaltaEnListado
            ? SeveridadPendiente.Alta
            : SeveridadPendiente.Media;
        // Lowering a level subtracts 1 from the enum value, which relies on Baja, Media and Alta
        // being consecutive. A received CFDI with a listing error ends as Media, and any other
        // error ends as Baja.
        return emitida || grave == SeveridadPendiente.Baja
            ? grave
            : (SeveridadPendiente)((int)grave - 1);
    }

    public static string Motivo(RenglonRevisionIeps f)
    {
        // An empty series and folio falls back to the UUID.
        string cfdi = f.SerieFolio.Length > 0 ? f.SerieFolio : f.Uuid;
        // Without a counterpart name, only the RFC is shown.
        string contraparte = string.IsNullOrWhiteSpace(f.NombreContraparte) ? f.RfcContraparte : f.NombreContraparte + " (" + f.RfcContraparte + ")";
        // Invariant culture keeps the format independent of the server. For example, 1234.5 prints
        // as "1,234.50". With no difference, nothing is appended.
        string diferencia = f.DiferenciaIvaMxn is decimal d ? ", diferencia de IVA " + d.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " MXN" : "";
        string motivo = $"CFDI {cfdi} de {contraparte}: {NombresRevisionIeps.Estado(f.Estado)}{diferencia}";
        // The reason is cut to 500 characters.
        return TextoPendiente.Recortar(motivo, ReconciliadorPendientes.MaxMotivo);
    }
}
