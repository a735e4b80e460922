using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Despacho;

/// <summary>
/// Vista plana de un recurrente para renderizar en la pestaña. Se
/// computa una proyección (<see cref="Proximo"/>) para mostrar la
/// próxima fecha en que debería caer en el calendario.
/// </summary>
public sealed record RecurrenteVista(
    int                            Id,
    string                         Titulo,
    string?                        Descripcion,
    SeveridadPendiente             Severidad,
    FrecuenciaRecurrente           Frecuencia,
    DayOfWeek?                     DiaSemana,
    int?                           Dia,
    int?                           MesInicio,
    int                            DiasAnticipacion,
    bool                           Activo,
    string                         Regla,
    DateOnly?                      Proximo);
