using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Despacho;

// Lo que llega del formulario de un recurrente.
public sealed record DatosRecurrente(
    int EmpresaId,
    string? Titulo,
    string? Descripcion,
    SeveridadPendiente Severidad,
    FrecuenciaRecurrente Frecuencia,
    DayOfWeek? DiaSemana,
    int? Dia,
    int? MesInicio,
    int DiasAnticipacion);
