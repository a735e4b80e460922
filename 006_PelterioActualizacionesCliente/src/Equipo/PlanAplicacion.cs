/*
 * Immutable plan for one update from VersionAnterior to Version: files to replace or delete,
 * special steps, staging folder, creation time, and whether to resume.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using System;
using System.Collections.Generic;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

public sealed record PlanAplicacion(
    string Version,
    string VersionAnterior,
    SobreManifiesto SobreManifiestoNuevo,
    string CarpetaPreparacion,
    IReadOnlyList<ArchivoManifiesto> Reemplazar,
    IReadOnlyList<ArchivoEliminar> Eliminar,
    IReadOnlyList<PasoEspecial> Pasos,
    DateTimeOffset CreadoUtc,
    bool Reanudar);
