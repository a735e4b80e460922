using DescargaXML.Core.Dominio;
using DescargaXML.Core.Validaciones.Nomina;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Alertas de nómina con hallazgos, en el mes corriente y el que cierra. El conteo
/// y el de Validaciones salen de la misma fuente: son idénticas por construcción, no por
/// coincidencia.
/// </summary>
public sealed class FuenteNomina : IFuentePendientes
{
    private readonly ServicioValidacionesNomina _servicio;

    public FuenteNomina(ServicioValidacionesNomina servicio) => _servicio = servicio;

    public FuentePendientes Fuente => FuentePendientes.Nomina;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // El mes que se cierra va primero: de dos alertas abiertas el temprano es el que
        // de verdad corre contra el plazo.
        DateOnly[] meses = [hoyMexico.AddMonths(-1), hoyMexico];

        var lista = new List<PendienteDetectado>();

        foreach (DateOnly mes in meses)
        {
            // The month is evaluated by year and month. AddMonths keeps the year right in January,
            // where the closing month is December of the previous year.
            ResultadoValidacionesNomina r = await _servicio.EvaluarAsync(
                empresa.Id, mes.Year, mes.Month, ct);

            // Alerts with no findings produce nothing, so a corrected alert drops off on the next
            // scan.
            foreach (ResultadoAlertaNominaVista a in r.Alertas.Where(a => a.Hallazgos.Count > 0))
                lista.Add(Detectar(empresa.Id, a, mes.Year, mes.Month));
        }

        return lista;
    }

    private static PendienteDetectado Detectar(int empresaId, ResultadoAlertaNominaVista vista, int anio, int mes)
    {
        IAlertaNomina alerta = vista.Alerta;
        int total = vista.Hallazgos.Count;

        string unidad = alerta.Alcance == AlcanceAlertaNomina.Recibo
            ? (total == 1 ? "recibo" : "recibos")
            : (total == 1 ? "empleado" : "empleados");

        // The fingerprint goes into the key, so a different set of findings is a different pending
        // item.
        string huella = Huella(vista.Hallazgos.Select(h => h.Uuid));

        return new PendienteDetectado(
            TipoPendiente.NominaConAlertas,
            Clave: $"Nomina-{alerta.Clave}-{anio:D4}-{mes:D2}-{huella}",
            Ejercicio: anio,
            Periodo: mes,
            Severidad(alerta.Clave),
            Motivo: TextoPendiente.Recortar(
                $"{alerta.Nombre}: {total} {unidad} en {VentanaPendientes.NombreMes(mes)} {anio}", ReconciliadorPendientes.MaxMotivo),
            Enlace: $"/Validaciones?EmpresaId={empresaId}&Ejercicio={anio}&Mes={mes}"
                  + $"&Seccion=Nomina&Clave={Uri.EscapeDataString(alerta.Clave)}",
            Vencimiento: VentanaPendientes.Dia17DelMesSiguiente(new DateOnly(anio, mes, 1)));
    }

    /// <summary>
    /// Huella corta y determinista del conjunto de hallazgos: da de baja sin esperar al mes
    /// siguiente cuando alguien corrige, sin que el ticket cambie cuando nadie corrige. Se
    /// toma parte, no todo; basta para distinguir dos conjuntos del mismo tamaño.
    /// </summary>
    public static string Huella(IEnumerable<string> uuids)
    {
        // Uppercasing and ordinal sorting make the fingerprint independent of the order and case
        // in which the UUIDs arrive.
        string junto = string.Join(",", uuids.Select(u => u.ToUpperInvariant()).Order(StringComparer.Ordinal));

        // Only the first 8 hex characters are kept, which is 4 of the 32 hash bytes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(junto)))[..8]
            .ToLowerInvariant();
    }

    /// <summary>
    /// Las alertas de ajuste neto, horas extra y otros pagos bajan a Media; el resto es Alta.
    /// </summary>
    public static SeveridadPendiente Severidad(string clave) => clave switch
    {
        "nomina-ajuste-neto"
            or "nomina-horas-extra"
            or "nomina-otros-pagos" => SeveridadPendiente.Media,
        _ => SeveridadPendiente.Alta,
    };
}
