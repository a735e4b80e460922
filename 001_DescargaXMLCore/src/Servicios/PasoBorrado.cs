using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Un paso del barrido de borrado de una empresa: el tipo de entidad y la operación que la vacía.
/// </summary>
public sealed record PasoBorrado(
    Type Entidad,
    Func<AppDbContext, int, CancellationToken, Task<int>> Borrar)
{
    /// <summary>Nombre de la tabla (<c>Entidad.Name</c>).</summary>
    public string Tabla => Entidad.Name;
}
