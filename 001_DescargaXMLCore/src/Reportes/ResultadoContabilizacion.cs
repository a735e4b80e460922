using System.Collections.Generic;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Reportes;

/// <summary>Resultado de contabilizar los CFDI: una fila por CFDI, un resumen por empresa, empresas con error, avisos de bases y empresas omitidas.</summary>
public sealed record ResultadoContabilizacion(
    IReadOnlyList<FilaContabilizacion> Filas,
    IReadOnlyList<ResumenContabilizacion> Resumen,
    IReadOnlyList<string> EmpresasConError,
    IReadOnlyList<AvisoBaseContable> AvisosBases = null,
    IReadOnlyList<EmpresaOmitidaContabilizacion> EmpresasOmitidas = null)
{
    /// <summary>Avisos no nulos para poder consultarlos con seguridad.</summary>
    public IReadOnlyList<AvisoBaseContable> Avisos => AvisosBases ?? System.Array.Empty<AvisoBaseContable>();

    /// <summary>Empresas omitidas no nulas para poder consultarlas con seguridad.</summary>
    public IReadOnlyList<EmpresaOmitidaContabilizacion> Omitidas =>
        EmpresasOmitidas ?? System.Array.Empty<EmpresaOmitidaContabilizacion>();
}
