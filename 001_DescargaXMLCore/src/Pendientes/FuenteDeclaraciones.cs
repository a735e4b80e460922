using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

// Mensual y DIOT comparan un ejercicio y un periodo; anual compara solo el ejercicio.
//
// La fuente NO decide por su cuenta: lee la misma tabla que pinta
// ServicioDeclaraciones.TablaAsync, así el número del indicador y el de la pantalla
// no divergen.
public sealed class FuenteDeclaraciones : IFuentePendientes
{
    private static readonly FamiliaDeclaracion[] Familias =
        [FamiliaDeclaracion.Mensual, FamiliaDeclaracion.Diot, FamiliaDeclaracion.Anual];

    private readonly ServicioDeclaraciones _declaraciones;
    public FuenteDeclaraciones(ServicioDeclaraciones declaraciones) => _declaraciones = declaraciones;

    public FuentePendientes Fuente => FuentePendientes.Declaraciones;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var pendientes = new List<PendienteDetectado>();

        foreach (var familia in Familias)
        {
            // Annual looks only at the current year; the others cover the CFDI window, e.g. first
            // year 2023 and today 2025 gives 2023, 2024, 2025.
            var ejercicios = familia == FamiliaDeclaracion.Anual
                ? new[] { hoyMexico.Year }
                // Misma ventana de ejercicios que los CFDI.
                : Enumerable.Range(VentanaPendientes.PrimerEjercicio(hoyMexico), hoyMexico.Year - VentanaPendientes.PrimerEjercicio(hoyMexico) + 1);

            // The table is requested once per year and family; annual cells earlier than the
            // window are skipped so the count matches the screen.
            foreach (var ejercicio in ejercicios)
            foreach (var celda in (await _declaraciones.TablaAsync([empresa.Id], familia, ejercicio, ct)).SelectMany(f => f.Celdas))
            {
                // Anual compara solo el ejercicio: es lo que hace la tabla.
                if (familia == FamiliaDeclaracion.Anual && celda.Ejercicio < VentanaPendientes.PrimerEjercicio(hoyMexico)) continue;

                var severidad = Severidad(celda, familia, empresa.Rfc, hoyMexico);
                // Cells with no severity (declared, paid, or unreviewed and not yet due) produce
                // no item.
                if (severidad == null) continue;

                // The clave joins family, year and period, e.g. "Mensual-2024-03", so each cell
                // maps to one item.
                pendientes.Add(new PendienteDetectado(
                    TipoPendiente.Declaracion,
                    $"{familia}-{celda.Ejercicio:D4}-{celda.Periodo:D2}",
                    celda.Ejercicio,
                    celda.Periodo,
                    severidad.Value,
                    Motivo(familia, celda),
                    celda.Enlace,
                    EvaluadorDeclaraciones.Vencimiento(familia, celda.Ejercicio, celda.Periodo, empresa.Rfc)));
            }
        }

        return pendientes;
    }

    /// <summary>Alta si falta declarar o falta el pago, Baja si la consulta falló o si está sin revisar
    /// y ya venció, y nada en cualquier otro caso.</summary>
    public static SeveridadPendiente? Severidad(CeldaDeclaracion celda, FamiliaDeclaracion familia, string rfc, DateOnly hoy)
    {
        switch (celda.Resultado.Estado)
        {
            case EstadoCelda.FaltaDeclarar:
            case EstadoCelda.FaltaPago:
                return SeveridadPendiente.Alta;

            case EstadoCelda.Fallo:
                return SeveridadPendiente.Baja;

            case EstadoCelda.SinRevisar:
                // Strictly earlier: on the due date itself an unreviewed cell is not yet an item.
                if (EvaluadorDeclaraciones.Vencimiento(familia, celda.Ejercicio, celda.Periodo, rfc) < hoy)
                    return SeveridadPendiente.Baja;
                return null;

            default:
                return null;
        }
    }

    private static string Motivo(FamiliaDeclaracion familia, CeldaDeclaracion celda)
    {
        // The first non-blank line of the reason, else the cell text when the reason is null or
        // blank.
        var detalle = PrimeraLinea(celda.Resultado.Motivo) ?? celda.Resultado.Texto;
        if (familia == FamiliaDeclaracion.Anual)
            return $"Declaración anual {celda.Ejercicio}: {detalle}";
        var clase = familia == FamiliaDeclaracion.Diot ? "DIOT" : "Declaración mensual";
        return $"{clase} {VentanaPendientes.NombreMes(celda.Periodo)} {celda.Ejercicio}: {detalle}";
    }

    private static string? PrimeraLinea(string? texto)
        => texto?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
}
