using System;
using System.Collections.Generic;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Pólizas contables indexadas para contestar, para cada CFDI, si su empresa contabilizó
/// o no, y con qué pólizas. Asociación uno a muchos: un CFDI corresponde a una póliza por cada
/// línea contabilizada, por eso se conservan todas. <c>PorEmpresa</c> mapea
/// empresa → (UUID → pólizas); <c>ConError</c> lista las que fallaron al consultarse.
/// <c>BasesNoVigentes</c> y <c>AvisosBases</c> son informativos: no afectan la indexación.
/// </summary>
public sealed record PolizasPorEmpresa(
    IReadOnlyDictionary<int, IReadOnlyDictionary<string, IReadOnlyList<PolizaCfdi>>> PorEmpresa,
    IReadOnlyList<Empresa> ConError,
    IReadOnlyDictionary<int, int> BasesNoVigentes = null,
    IReadOnlyList<AvisoBaseContable> AvisosBases = null)
{
    /// <summary>Avisos no nulos para poder consultarlos con seguridad.</summary>
    public IReadOnlyList<AvisoBaseContable> Avisos => AvisosBases ?? Array.Empty<AvisoBaseContable>();

    /// <summary>Bases no vigentes registradas para una empresa; cero si no hay registro.</summary>
    public int NoVigentesDe(int empresaId) =>
        BasesNoVigentes != null && BasesNoVigentes.TryGetValue(empresaId, out int n) ? n : 0;

    /// <summary>True cuando la lectura de la empresa es parcial: no consulta todas sus bases.</summary>
    public bool EsParcial(int empresaId) => NoVigentesDe(empresaId) > 0;

    /// <summary>Estado del CFDI respecto a las pólizas de su empresa: decide si no contabilizó.
    /// Se distingue a propósito de un fallo de la consulta o de una lectura vigente vacía,
    /// que son resultados distintos y no deben presentarse como «no contabilizado».</summary>
    public string Estado(CfdiDescargado cfdi) =>
        De(cfdi).Count > 0 ? "Contabilizado"
        : PorEmpresa.TryGetValue(cfdi.EmpresaId, out var porUuid) && porUuid != null ? "No contabilizado"
        : NoVigentesDe(cfdi.EmpresaId) > 0 ? "No se pudo leer"
        : "Sin contabilidad";

    /// <summary>Pólizas vigentes del CFDI; vacío si su empresa no tiene pólizas indexadas para él.</summary>
    public IReadOnlyList<PolizaCfdi> De(CfdiDescargado cfdi)
    {
        // A company that is absent or mapped to null gives an empty list, the same as a company
        // with no matching UUID. Estado then uses the map entry itself to tell "No contabilizado"
        // apart from "No se pudo leer" and "Sin contabilidad".
        if (!PorEmpresa.TryGetValue(cfdi.EmpresaId, out var porUuid) || porUuid == null)
            return Array.Empty<PolizaCfdi>();
        // The company was indexed, so a UUID with no policies means it was read but not posted.
        // The stored list is returned as is, not copied.
        return porUuid.TryGetValue(cfdi.Uuid, out var polizas) ? polizas : Array.Empty<PolizaCfdi>();
    }
}
