namespace Pelterio.Actualizaciones.Cliente.Diferencias;

using Pelterio.Actualizaciones.Cliente.Contrato;

/// <summary>Plan final de la actualización.</summary>
/// <param name="Descargar">Archivos que bajan del servidor (uno por cada hash distinto).</param>
/// <param name="Reemplazar">Archivos que difieren del disco y hay que poner en su lugar.</param>
/// <param name="Eliminar">Archivos presentes en lo instalado y ausentes en el destino.</param>
/// <param name="PasosPorDescargar">Archivos de los pasos especiales del destino.</param>
/// <param name="BytesPorDescargar">Tamaño total de lo que hay que bajar (para la barra).</param>
public sealed record PlanDiferencias(
    IReadOnlyList<ArchivoManifiesto> Descargar,
    IReadOnlyList<ArchivoManifiesto> Reemplazar,
    IReadOnlyList<ArchivoEliminar> Eliminar,
    IReadOnlyList<ArchivoPaso> PasosPorDescargar,
    long BytesPorDescargar);
