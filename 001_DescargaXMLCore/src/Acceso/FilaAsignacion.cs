namespace DescargaXML.Core.Acceso;

/// <summary>Fila de asignación de una empresa: responsable, apoyos y equipo.</summary>
public sealed record FilaAsignacion(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    bool Activa,
    int? ResponsableId,
    string? Responsable,
    IReadOnlyList<(int Id, string Nombre)> Apoyos,
    string EquipoResponsable);
