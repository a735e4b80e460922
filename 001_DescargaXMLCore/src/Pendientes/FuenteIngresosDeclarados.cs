using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Avisa de los meses cuyos ingresos nominales declarados no coinciden con los facturados en XML. Es una flecha
/// hacia <strong>Reportes → Ingresos declarados</strong>. El criterio es el de
/// <see cref="ReporteIngresosDeclarados"/>, el mismo que usa esa pantalla, y la clave del pendiente la da
/// <see cref="ReglaIngresosNominales"/>.
/// </summary>
public sealed class FuenteIngresosDeclarados : IFuentePendientes
{
    private readonly ServicioIngresosDeclaracion _lectura;
    private readonly ReporteIngresosDeclarados _reporte;

    public FuenteIngresosDeclarados(ServicioIngresosDeclaracion lectura, ReporteIngresosDeclarados reporte)
    {
        _lectura = lectura;
        _reporte = reporte;
    }

    public FuentePendientes Fuente => FuentePendientes.IngresosDeclarados;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Las personas físicas no se revisan.
        if (ServicioIngresosDeclaracion.PersonaDe(empresa.Rfc) == TipoPersona.Fisica)
        {
            return [];
        }

        // Antes del cotejo se leen las declaraciones nuevas.
        await _lectura.LeerPendientesNuevasAsync(empresa.Id, ct);

        List<PendienteDetectado> lista = [];
        int desde = VentanaPendientes.PrimerEjercicio(hoyMexico);
        // One report is built per year, from the first window year through the current one. For
        // example, 2024 to 2025 gives two reports.
        for (int ejercicio = desde; ejercicio <= hoyMexico.Year; ejercicio++)
        {
            ResultadoIngresosDeclarados? resultado = await _reporte.GenerarAsync(empresa.Id, ejercicio, hoyMexico, ct);
            // A null report adds nothing for that year.
            if (resultado is not null)
            {
                lista.AddRange(resultado.Meses
                    .Where(m => m.NominalesNoCoinciden)
                    .Select(m => Pendiente(empresa.Id, ejercicio, m)));
            }
        }
        return lista;
    }

    public static PendienteDetectado Pendiente(int empresaId, int ejercicio, MesIngresos m)
    {
        // This relies on flagged months always having both the difference and the declared amount.
        // Calling it for other months throws.
        decimal diferencia = m.DiferenciaNominales!.Value;
        // The declared amount is shown without cents, while the invoiced amount and the difference
        // show two decimals.
        string motivo =
            $"{MesesEspanol.Completo(m.Mes)} {ejercicio}: ingresos nominales declarados {TablaIngresosDeclarados.Pesos(m.Nominales!.Value, "N0")} "
            + $"vs XML {TablaIngresosDeclarados.Pesos(m.Xml.Facturados, "N2")} (diferencia {TablaIngresosDeclarados.Pesos(diferencia, "N2")}).";
        return new PendienteDetectado(
            TipoPendiente.IngresosNominalesNoCoinciden,
            ReglaIngresosNominales.Clave(ejercicio, m.Mes, diferencia),
            ejercicio,
            m.Mes,
            SeveridadPendiente.Media,
            motivo,
            $"/Reportes/IngresosDeclarados?EmpresaId={empresaId}&Ejercicio={ejercicio}&Filtrado=true");
    }
}
