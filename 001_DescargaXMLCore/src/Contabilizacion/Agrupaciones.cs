using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un departamento de la póliza de nómina: su nombre y cuántos recibos lleva.
/// </summary>
public sealed record DepartamentoNomina(string Nombre, int Recibos);

/// <summary>
/// Petición del flujo de pólizas de una empresa y su base: cómo se agrupan, qué
/// movimientos llevan y las pólizas pedidas.
/// </summary>
public sealed record PeticionPolizas(
    int EmpresaId,
    string Base,
    AgrupacionPolizas Agrupacion,
    MovimientosPoliza Movimientos,
    IReadOnlyList<PeticionPoliza> Polizas);
