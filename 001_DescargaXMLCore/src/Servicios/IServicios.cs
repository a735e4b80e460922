using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios
{
    /// <summary>La base de retenciones del ADD no existe o no se ha descargado para esta empresa
    /// → el caller marca "Base ADD no disponible" en vez de tirar un error genérico.</summary>
    public sealed class BaseAddNoDisponibleException : Exception
    {
        /// <summary>
        /// The company GUID is inserted into the message as received.
        /// </summary>
        public BaseAddNoDisponibleException(string guidEmpresa) : base(
            $"No se encontró la base de retenciones del ADD (other_{guidEmpresa}_metadata) para esta empresa.") { }
    }

    /// <summary>
    /// Lector de solo lectura del metadata del ADD: dado el UUID de un CFDI, busca su
    /// GUID de documento y su JSON de metadata en la base que el ADD mantiene por
    /// empresa ({guid_empresa}_metadata).
    /// </summary>
    public interface ILectorAdd
    {
        /// <summary>Null si el UUID no está en la base de esta empresa.</summary>
        Task<DocumentoAdd?> BuscarPorUuidAsync(string guidEmpresa, string uuid, CancellationToken ct);

        /// <summary>Mismo patrón que el de arriba, pero para retenciones. Default = null para
        /// conservar compatibilidad con implementaciones que no lo soporten.</summary>
        Task<DocumentoAdd?> BuscarRetencionPorUuidAsync(string guidEmpresa, string uuid, CancellationToken ct)
            => Task.FromResult<DocumentoAdd?>(null);

        /// <summary>Verifica si la base del ADD existe en el servidor: permite
        /// distinguir "UUID no está en la base" de "base no existe".</summary>
        Task<bool> ExisteAddAsync(string guidEmpresa, CancellationToken ct) => Task.FromResult(false);

        /// <summary>Búsqueda de varios UUIDs. Devuelve solo los UUIDs encontrados, con la clave
        /// normalizada a mayúsculas. El default consulta uno por uno.</summary>
        async Task<IReadOnlyDictionary<string, DocumentoAdd>> BuscarVariosPorUuidAsync(
            string guidEmpresa, IReadOnlyCollection<string> uuids, CancellationToken ct)
        {
            var resultado = new Dictionary<string, DocumentoAdd>();
            // Queries run one at a time, one round trip per UUID. An empty collection returns an
            // empty dictionary.
            foreach (var uuid in uuids)
            {
                var doc = await BuscarPorUuidAsync(guidEmpresa, uuid, ct);
                // The key is trimmed and uppercased so callers can match regardless of case or
                // padding. TryAdd keeps the first hit when two inputs normalize to the same key,
                // instead of throwing. The lookup itself still receives the raw UUID.
                if (doc is not null) resultado.TryAdd(uuid.Trim().ToUpperInvariant(), doc);
            }
            return resultado;
        }

        /// <summary>
        /// Unless BuscarRetencionPorUuidAsync is overridden, its default returns null, so this
        /// result is always empty.
        /// </summary>
        async Task<IReadOnlyDictionary<string, DocumentoAdd>> BuscarRetencionesPorUuidAsync(
            string guidEmpresa, IReadOnlyCollection<string> uuids, CancellationToken ct)
        {
            var resultado = new Dictionary<string, DocumentoAdd>();
            foreach (var uuid in uuids)
            {
                var doc = await BuscarRetencionPorUuidAsync(guidEmpresa, uuid, ct);
                if (doc is not null) resultado.TryAdd(uuid.Trim().ToUpperInvariant(), doc);
            }
            return resultado;
        }
    }
}
