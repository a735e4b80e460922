using DescargaXML.Core.Contabilizacion;

namespace DescargaXML.Core.Mcp;

// Tipos JSON-friendly de los resultados de pólizas y del catálogo de cuentas.
// Reusan tal cual los enums nativos (PoliticaContabilizacion, PapelContable...).

/// <summary>Resultado de una generación de pólizas: la discriminación por Error
/// vive en el Base.</summary>
public record ResultadoPolizasMcp(ResolucionBaseMcp Base,
                                  string Mensaje,
                                  IReadOnlyList<PolizaMcp> Polizas,
                                  IReadOnlyList<PolizaRechazada> Rechazadas,
                                  TotalesPolizasMcp Totales,
                                  IReadOnlyList<string> Avisos);

/// <summary>Resultado de pólizas + Token y NombreArchivo ADITIVOS del .txt
/// escrito a staging.</summary>
/// <param name="Token">Token del .txt en staging; null en todo resultado Error.</param>
/// <param name="VenceUtc">Presente solo con Token seteado.</param>
/// <param name="NombreArchivo">Nombre del .txt en staging; presente solo con Token seteado.</param>
public sealed record ResultadoGeneracionTxtMcp(ResolucionBaseMcp Base,
                                               string Mensaje,
                                               IReadOnlyList<PolizaMcp> Polizas,
                                               IReadOnlyList<PolizaRechazada> Rechazadas,
                                               TotalesPolizasMcp Totales,
                                               IReadOnlyList<string> Avisos,
                                               string? Token,
                                               DateTime? VenceUtc,
                                               string? NombreArchivo)
    : ResultadoPolizasMcp(Base, Mensaje, Polizas, Rechazadas, Totales, Avisos);

/// <summary>CfdisPorContabilizar: CfdiPorContabilizar[] + ya-generados +
/// política + avisos. CursorSiguiente: null = última página.</summary>
public sealed record PorContabilizarMcp(ResolucionBaseMcp Base,
                                        string Mensaje,
                                        int Total,
                                        IReadOnlyList<CfdiPorContabilizar> Cfdis,
                                        IReadOnlyList<GeneracionPrevia> YaGenerados,
                                        PoliticaContabilizacion Politica,
                                        IReadOnlyList<string> Avisos,
                                        string? CursorSiguiente);

/// <summary>Cuenta del catálogo reshapeada para el DTO.</summary>
public sealed record CuentaCatalogoMcp(string? Codigo,
                                       string? Nombre,
                                       string? Agrupador,
                                       string? Moneda,
                                       PapelContable Papel);
