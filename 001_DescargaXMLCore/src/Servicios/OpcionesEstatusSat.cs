namespace DescargaXML.Core.Servicios;

/// <summary>
/// Opciones de la consulta de estatus del SAT por UUID. Cada consulta es un solo UUID.
///
/// El tope es obligatorio: la cuenta que consulta es la misma de la e.firma y el SAT puede
/// bloquearla por exceso de solicitudes. Se limita el número de UUIDs por corrida y se hace una
/// pausa entre consultas.
/// </summary>
public sealed class OpcionesEstatusSat
{
    /// <summary>
    /// Name of the configuration section. With the defaults a full run spends 1500 × 1 s, about 25
    /// minutes, in pauses alone.
    /// </summary>
    public const string Seccion = "EstatusSat";

    /// <summary>UUIDs máximo por corrida del jalón (por corrida, no por día).</summary>
    public int TopePorCorrida { get; set; } = 1500;

    /// <summary>Pausa entre cada consulta de UUID, en milisegundos.</summary>
    public int PausaMs { get; set; } = 1000;
}
