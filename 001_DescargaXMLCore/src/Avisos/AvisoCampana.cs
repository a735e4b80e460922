using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// La campana es un ESCAPARATE, no un flujo de trabajo: cada aviso se muestra «
/// hasta que desaparezca el hallazgo». De ahí que <c>Vencido</c> no sea un
/// estado que se guarda: se calcula al leer, comparando contra hoy.
/// </summary>
public sealed record AvisoCampana(
    int Id,
    int EmpresaId,
    string Razon,
    string Motivo,
    SeveridadPendiente Severidad,
    DateOnly? Vencimiento,
    bool Vencido,
    int? Ejercicio,
    int? Periodo);
