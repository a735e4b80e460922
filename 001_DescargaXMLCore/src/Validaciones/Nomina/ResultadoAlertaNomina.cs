namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Hallazgos de una alerta. <see cref="SinValores"/> indica que faltó un valor oficial (UMA, salario
/// mínimo, límite del subsidio) para alguna fecha y la alerta no se pudo evaluar.
/// </summary>
public sealed record ResultadoAlertaNomina(IReadOnlyList<HallazgoNomina> Hallazgos, bool SinValores = false)
{
    /// <summary>La alerta no se evaluó por falta de valores oficiales: sin hallazgos.</summary>
    public static ResultadoAlertaNomina SinValoresPara() => new([], true);
}
