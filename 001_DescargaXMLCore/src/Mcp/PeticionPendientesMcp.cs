/*
 * Optional filters for a pending-items query: the nullable fields may be left unset, while the
 * three bool flags always carry a value.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Mcp;

public sealed record PeticionPendientesMcp(
    int? EmpresaId,
    string? Alcance,
    string? Responsable,
    IReadOnlyList<TipoPendiente>? Tipos,
    SeveridadPendiente? Severidad,
    string? Desde,
    string? Hasta,
    bool Vencidos,
    DateOnly? VenceEl,
    string? Buscar,
    bool Pospuestos,
    bool Resueltos);
