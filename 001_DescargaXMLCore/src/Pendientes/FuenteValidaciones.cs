using DescargaXML.Core.Dominio;
using DescargaXML.Core.Validaciones;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Hallazgos de las validaciones de CFDI que nadie ha marcado como revisados, en los ejercicios de
/// la ventana de pendientes. Un pendiente por validación, lado y mes, con los mismos hallazgos que
/// cuenta la tarjeta de la pantalla de Validaciones.
/// </summary>
public sealed class FuenteValidaciones : IFuentePendientes
{
    private readonly ServicioValidaciones _servicio;

    public FuenteValidaciones(ServicioValidaciones servicio) => _servicio = servicio;

    public FuentePendientes Fuente => FuentePendientes.Validaciones;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var lista = new List<PendienteDetectado>();
        for (var ejercicio = VentanaPendientes.PrimerEjercicio(hoyMexico); ejercicio <= hoyMexico.Year; ejercicio++)
        {
            var resultados = await _servicio.EvaluarAsync(empresa.Id, ejercicio, ct);
            foreach (ResultadoValidacion r in resultados)
            {
                var grupos = r.SinRevisar
                    .Select(h => h.Hallazgo)
                    .Where(h => r.Validacion.Aplica(h.Lado))
                    .GroupBy(h => (h.Lado, h.FechaFlujo.Month))
                    .OrderBy(g => g.Key.Month).ThenBy(g => g.Key.Lado);
                foreach (var g in grupos)
                    lista.Add(Detectar(empresa.Id, r.Validacion, g.Key.Lado, ejercicio, g.Key.Month, g.ToList()));
            }
        }
        return lista;
    }

    private static PendienteDetectado Detectar(int empresaId, IValidacionCfdi validacion, LadoCfdi lado,
        int anio, int mes, IReadOnlyList<HallazgoValidacion> hallazgos)
    {
        int total = hallazgos.Count;
        string sentido = lado == LadoCfdi.Emitida
            ? (total == 1 ? "emitido" : "emitidos")
            : (total == 1 ? "recibido" : "recibidos");
        // La huella entra en la clave: otro conjunto de hallazgos es otro pendiente.
        string huella = FuenteNomina.Huella(hallazgos.Select(h => h.Uuid));

        return new PendienteDetectado(
            TipoPendiente.ValidacionesCfdi,
            Clave: $"Validacion-{validacion.Clave}-{lado}-{anio:D4}-{mes:D2}-{huella}",
            Ejercicio: anio,
            Periodo: mes,
            validacion.Aviso == AvisoValidacion.Error ? SeveridadPendiente.Alta : SeveridadPendiente.Media,
            Motivo: TextoPendiente.Recortar(
                $"{validacion.Nombre}: {total} CFDI {sentido} sin revisar en {VentanaPendientes.NombreMes(mes)} {anio}", ReconciliadorPendientes.MaxMotivo),
            Enlace: $"/Validaciones?EmpresaId={empresaId}&Ejercicio={anio}&Mes={mes}"
                  + $"&Lado={lado}&Clave={Uri.EscapeDataString(validacion.Clave)}",
            Vencimiento: VentanaPendientes.Dia17DelMesSiguiente(new DateOnly(anio, mes, 1)));
    }
}
