namespace DescargaXML.Core.Efos;

/// <summary>Descarga del documento que publica el SAT</summary>
public interface IDescargaListaEfos
{
    /// <summary>Baja los bytes completos del documento en la URL que indique <paramref name="url"/></summary>
    Task<byte[]> DescargarAsync(string url, CancellationToken ct);
}
