/*
 * Declares immutable result records, each pairing a shared ResolucionBaseMcp with its own payload:
 * catalog accounts with a total and next cursor, bank accounts, a ConciliacionMcp result with
 * optional file details, and pending terceros with menus and notices.
 */
using System;
using System.Collections.Generic;
using DescargaXML.Core.Contabilizacion;

namespace DescargaXML.Core.Mcp
{
    /// <summary>
    /// Record equality compares Cuentas by reference, not element by element.
    /// </summary>
    public sealed record CatalogoMcp(
        ResolucionBaseMcp Base,
        int Total,
        IReadOnlyList<CuentaCatalogoMcp> Cuentas,
        string CursorSiguiente,
        string Mensaje);

    public sealed record BancosMcp(
        ResolucionBaseMcp Base,
        IReadOnlyList<BancoEmpresa> Cuentas);

    /// <summary>
    /// Only Base and Mensaje need real values; Resultado may be null and the last three parameters
    /// default to null.
    /// </summary>
    public sealed record ConciliacionMcp(
        ResolucionBaseMcp Base,
        string Mensaje,
        ResultadoServicioConciliacion? Resultado,
        string? Token = null,
        DateTime? VenceUtc = null,
        string? NombreArchivo = null);

    /// <summary>
    /// Unlike CatalogoMcp, CursorSiguiente here is nullable.
    /// </summary>
    public sealed record AltasPorHacerMcp(
        ResolucionBaseMcp Base,
        string Mensaje,
        int Total,
        IReadOnlyList<TerceroPorDarDeAlta> Terceros,
        IReadOnlyList<CandidataCuentaSuperior> MenuProveedores,
        IReadOnlyList<CandidataCuentaSuperior> MenuClientes,
        IReadOnlyList<string> Avisos,
        string? CursorSiguiente,
        IReadOnlyDictionary<string, string> NombresCuentas);
}
