using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.VisorSat;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// ISR de nómina retenido y no enterado según el Visor SAT: los meses de la ventana de pendientes
/// ya vencidos con más de un peso por enterar. Toma los mismos meses que muestra la pestaña de nómina.
/// </summary>
public sealed class FuenteVisorSat : IFuentePendientes
{
    private readonly ServicioVisorSat _visor;

    public FuenteVisorSat(ServicioVisorSat visor) => _visor = visor;

    public FuentePendientes Fuente => FuentePendientes.VisorSat;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var lista = new List<PendienteDetectado>();
        for (var ejercicio = VentanaPendientes.PrimerEjercicio(hoyMexico); ejercicio <= hoyMexico.Year; ejercicio++)
        {
            var meses = await _visor.NominaMesesAsync(empresa.Id, ejercicio, hoyMexico, ct);
            foreach (MesNominaVista m in meses.Where(m => m.Vencida))
            {
                lista.Add(new PendienteDetectado(
                    TipoPendiente.IsrNominaNoEnterado,
                    $"{ejercicio}-{m.Mes.Mes:00}",
                    ejercicio, m.Mes.Mes,
                    SeveridadPendiente.Alta,
                    Motivo(ejercicio, m),
                    $"/VisorSat?Filtrado=true&EmpresaId={empresa.Id}&Ejercicio={ejercicio}&Pestana=nomina",
                    m.Vencimiento));
            }
        }
        return lista;
    }

    public static string Motivo(int ejercicio, MesNominaVista m)
    {
        var ci = CultureInfo.InvariantCulture;
        var enterado = m.Mes.IsrEnteradoSalarios + m.Mes.IsrEnteradoAsimilados;
        return TextoPendiente.Recortar(
            $"ISR de nómina de {VentanaPendientes.NombreMes(m.Mes.Mes)} {ejercicio} sin enterar: retenido "
            + $"{m.Mes.IsrRetenido.ToString("N2", ci)}, enterado {enterado.ToString("N2", ci)}, "
            + $"diferencia {m.Diferencia.ToString("N2", ci)} MXN", ReconciliadorPendientes.MaxMotivo);
    }
}
