using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Infonavit;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Cadena completa del INFONAVIT, sobre los bimestres ya vencidos. El validador se escribió para
/// el reporte y trabaja por EmpresaId: aquí se reutiliza tal cual, y el pendiente lleva los datos
/// del renglón (trabajador, montos) en su descripción.
/// </summary>
public sealed class FuenteAmortizacionInfonavit : IFuentePendientes
{
    private readonly AppDbContext _db;
    private readonly ValidadorAmortizaciones _validador;

    public FuenteAmortizacionInfonavit(AppDbContext db, ValidadorAmortizaciones validador)
    {
        _db = db;
        _validador = validador;
    }

    public FuentePendientes Fuente => FuentePendientes.Infonavit;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Sin un solo aviso cargado la validación no tiene contra qué comparar y marcaría todo como
        // "descontado sin aviso": es cargar el archivo, no un hueco del patrón. Las empresas sin
        // avisos quedan de tarea hasta recibir el primero.
        var registrosConAviso = (await _db.AvisosInfonavit
            .Where(a => a.EmpresaId == empresa.Id)
            .Select(a => a.RegistroPatronal)
            .Distinct()
            .ToListAsync(ct))
            .Select(ValidadorAmortizaciones.NormalizarRegistro)
            .ToHashSet();

        // A company with no notices at all produces nothing, not a pending for every deduction.
        if (registrosConAviso.Count == 0)
            return [];

        var vencidos = new List<(int Ejercicio, int Bimestre)>();
        // A bimester counts only when its payment deadline is strictly before today. A deadline
        // that falls on today is not yet overdue.
        for (var e = VentanaPendientes.PrimerEjercicio(hoyMexico); e <= hoyMexico.Year; e++)
            for (var b = 1; b <= 6; b++)
                if (Bimestres.FechaLimitePago(e, b) < hoyMexico)
                    vencidos.Add((e, b));

        // A single validator call covers every overdue bimester.
        var resultados = await _validador.ValidarBimestresAsync(empresa.Id, vencidos, ct);

        var detectados = new List<PendienteDetectado>();
        foreach (var par in vencidos)
            foreach (var r in resultados[par].Renglones)
            {
                // A SinAviso row is skipped only when its registro patronal has no notice at all.
                // Under a registro with notices, a worker without one is reported.
                if (r.Estatus == EstatusAmortizacion.SinAviso && !registrosConAviso.Contains(r.RegistroPatronal))
                    continue;
                var pendiente = Pendiente(empresa.Id, r);
                if (pendiente is not null) detectados.Add(pendiente);
            }

        return detectados;
    }

    /// <summary>
    /// Returns null for any status without a phrase, so only the four listed statuses become
    /// pendings.
    /// </summary>
    public static PendienteDetectado? Pendiente(int empresaId, RenglonAmortizacion r)
    {
        // es-MX with two decimals: 1234.5 becomes "$1,234.50".
        string M(decimal v) => "$" + v.ToString("N2", Mx);
        var contexto = $"Bimestre {r.Bimestre}/{r.Ejercicio}, {r.Nombre}";

        var frase = r.Estatus switch
        {
            EstatusAmortizacion.Diferencia =>
                $"{contexto}: {(r.Diferencia < 0 ? "faltan" : "sobran")} {M(Math.Abs(r.Diferencia))} de crédito INFONAVIT " +
                $"(timbrado {M(r.Timbrado)}, según avisos {M(r.Esperado)}).",
            EstatusAmortizacion.RetencionSinDescuento =>
                contexto + ": hay aviso de retención y los recibos no traen descuento de crédito INFONAVIT " +
                $"(según avisos {M(r.Esperado)}).",
            EstatusAmortizacion.DescuentoSuspendido =>
                contexto + $": se descontaron {M(r.Timbrado)} de crédito INFONAVIT con el crédito suspendido.",
            EstatusAmortizacion.SinAviso =>
                contexto + $": se descontaron {M(r.Timbrado)} de crédito INFONAVIT y no hay aviso cargado para este trabajador.",
            _ => null
        };
        if (frase is null) return null;

        // Only a deduction made while the credit is suspended is Alta.
        var severidad = r.Estatus == EstatusAmortizacion.DescuentoSuspendido
            ? SeveridadPendiente.Alta
            : SeveridadPendiente.Media;

        // La clave identifica el renglón: bimestre, registro patronal y NSS del trabajador.
        return new PendienteDetectado(
            TipoPendiente.AmortizacionInfonavit,
            $"{r.Ejercicio}-{r.Bimestre}-{r.RegistroPatronal}-{r.Nss}",
            r.Ejercicio, r.Bimestre * 2,
            severidad,
            TextoPendiente.Recortar(frase, 300),
            // /Infonavit/Amortizaciones conserva el filtro por URL: el usuario cae en la consulta
            // ya hecha sobre su empresa y su bimestre, no en un reporte vacío.
            $"/Infonavit/Amortizaciones?Filtrado=true&EmpresaId={empresaId}&Ejercicio={r.Ejercicio}&Bimestre={r.Bimestre}",
            Vencimiento: Bimestres.FechaLimitePago(r.Ejercicio, r.Bimestre));
    }

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}
