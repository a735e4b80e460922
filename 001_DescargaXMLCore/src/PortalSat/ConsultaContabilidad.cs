using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Lo ya guardado para una empresa que sirve de cruce durante la consulta de contabilidad.
/// </summary>
/// <param name="Ejercicios">Ejercicios que la empresa ya tiene descargados.</param>
/// <param name="FoliosConRecepcion">Folios que tienen el acuse de recepción guardado.</param>
/// <param name="ProcesamientoGuardado">
/// Estatus de procesamiento registrado localmente, por folio.
/// </param>
public sealed record ConsultaContabilidad(
    IReadOnlyList<int> Ejercicios,
    IReadOnlySet<string> FoliosConRecepcion,
    IReadOnlyDictionary<string, EstatusEnvioContabilidad> ProcesamientoGuardado);
