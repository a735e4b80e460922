/*
 * Queries a CFDI's SAT status from both RFCs, its total and its UUID.
 */
namespace DescargaXML.Core.Servicios;

public interface IConsultaEstatusSat
{
    Task<ResultadoConsultaSat> ConsultarAsync(string rfcEmisor, string rfcReceptor, decimal total, string uuid, CancellationToken ct);
}
