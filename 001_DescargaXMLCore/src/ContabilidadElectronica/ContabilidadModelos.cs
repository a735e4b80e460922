namespace DescargaXML.Core.ContabilidadElectronica;

using System;
using System.Collections.Generic;
using DescargaXML.Core.Dominio;

/// <summary>Etiqueta de tipo + estatus de envío de un archivo de contabilidad en un periodo.</summary>
public sealed record EtiquetaContabilidad(TipoArchivoContabilidad Tipo, EstatusEnvioContabilidad Estatus);

/// <summary>
/// Contenido de la celda (banderas/etiquetas) de un periodo. <see cref="SinRevisar"/> distingue una
/// celda nunca revisada de un periodo ya revisado sin etiquetas vigentes.
/// </summary>
public sealed record CeldaContabilidad(
    int Periodo,
    IReadOnlyList<EtiquetaContabilidad> Etiquetas,
    bool FaltaBalanza,
    string? Enlace,
    bool SinRevisar = false,
    string? Excluida = null,
    string? NotaExclusion = null);

/// <summary>Fila de la tabla: una empresa y sus celdas por periodo + su último intento de descarga.</summary>
public sealed record FilaContabilidadEmpresa(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    IReadOnlyList<CeldaContabilidad> Celdas,
    IntentoPortalSat? UltimoIntento);

/// <summary>Renglón del detalle de un periodo: un renglón por envío.</summary>
public sealed record EnvioDetalleContabilidad(
    int Id,
    string Folio,
    TipoArchivoContabilidad TipoArchivo,
    string TipoEnvio,
    string? Motivo,
    string? NombreArchivo,
    DateTime FechaRecepcion,
    EstatusEnvioContabilidad Estatus,
    string EstatusTexto,
    int? AcuseRecepcionId,
    int? AcuseProcesamientoId,
    OrigenLote Origen = OrigenLote.Automatico);
