using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Una empresa de DALRIREN, como la conoce el sistema de origen. <c>Guid</c> es su identificador durable
/// (<c>CatalogoEmpresas</c>); sirve para saber si ya se registró.
/// </summary>
public sealed record EmpresaDalriren(string Guid, string Nombre, string Rfc);

/// <summary>
/// Devuelve las empresas disponibles en la base de DALRIREN. El caller elige cuál registrar.
/// </summary>
public interface ILectorEmpresasDalriren
{
    /// <summary>
    /// Only this member has to be implemented: BuscarAsync defaults to null, which reads as "not in
    /// this database" unless an implementation overrides it.
    /// </summary>
    Task<IReadOnlyList<EmpresaDalriren>> ListarAsync(CancellationToken ct);

    /// <summary>
    /// Datos de una empresa por su GUID en <c>[DALRIREN].[empresa]</c>, o <c>null</c> si no existe en esa
    /// base.
    /// </summary>
    Task<EmpresaDalriren?> BuscarAsync(string guidEmpresa, CancellationToken ct)
        => Task.FromResult<EmpresaDalriren?>(null);
}
