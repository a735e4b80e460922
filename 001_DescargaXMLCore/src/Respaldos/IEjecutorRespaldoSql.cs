/*
 * Contract for running a SQL backup into the given .bak path.
 */
namespace DescargaXML.Core.Respaldos;

public interface IEjecutorRespaldoSql
{
    Task RespaldarAsync(string rutaBak, CancellationToken ct);
}
