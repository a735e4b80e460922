/*
 * Company documents keyed by GUID. AgregarDocumentoAsync stores a file and may return no id,
 * ActualizarEstatusAsync sets a document's status, and ExisteCfdiAsync checks for a UUID.
 */
namespace DescargaXML.Core.Servicios;

public interface IDalrirenDocumentos
{
    Task<string?> AgregarDocumentoAsync(string guidEmpresa, string tipoDocumento, byte[] contenido, string nombreArchivo, CancellationToken ct);

    Task ActualizarEstatusAsync(string guidEmpresa, string tipoDocumento, string guidDoc, string estatus, CancellationToken ct);

    Task<bool> ExisteCfdiAsync(string uuid, CancellationToken ct);
}
