using DescargaXML;
using DescargaXML.Core.Servicios;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;

namespace DescargaXML.Core.Efos
{
    #region TIPOS EXPORTADOS

    /// <summary>Una factura EFOS a presentar: línea de CFDI con sus pólizas asociadas.</summary>
    public sealed record FacturaEfosVista(
        int                                 CfdiId,
        DateTime                            Fecha,
        string                              Serie,
        string                              Folio,
        string                              Uuid,
        string                              Tipo,
        decimal                             Total,
        string                              Moneda,
        decimal?                            TotalMxn,
        decimal                             IvaMxn,
        string                              MetodoPago,
        string                              FormaPago,
        IReadOnlyList<PolizaCfdi>           Polizas,
        string                              EstadoContable);

    /// <summary>Razón social de un contribuyente con sus facturas EFOS.</summary>
    public sealed record FacturasEfos(
        string                                  Rfc,
        string                                  Nombre,
        IReadOnlyList<FacturaEfosVista>         Facturas,
        bool                                    ErrorContabilidad,
        IReadOnlyList<AvisoBaseContable>?        AvisosBases = null)
    {
        /// <summary>Devuelve <c>AvisosBases</c>, o una lista vacía si no hay avisos.</summary>
        public IReadOnlyList<AvisoBaseContable> Avisos => AvisosBases ?? Array.Empty<AvisoBaseContable>();
    }

    #endregion
}
