using System;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Efos;

/// <summary>
/// Fila de la vista "Proveedores en EFOS" de un contribuyente: un proveedor RFC de la lista
/// 69-B que ya facturo a la empresa. Es una proyeccion de lectura, no un registro persistido.
/// </summary>
public sealed record ProveedorEfosVista(
    int EmpresaId,
    string Rfc,
    string Nombre,
    SituacionEfos Situacion,
    DateOnly? PublicacionSat,
    DateOnly? PublicacionDof,
    ResumenFacturasProveedor Resumen,
    EstadoPendiente? EstadoPendiente);
