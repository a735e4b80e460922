using System.Text.Json;

namespace DescargaXML.Core.Mcp
{
    /// <summary>
    /// Cursor inválido, expirado o usado con una búsqueda diferente.
    /// </summary>
    public sealed class CursorMcpInvalidoException : Exception
    {
        /// <summary>
        /// The message is fixed, and no inner exception is kept.
        /// </summary>
        public CursorMcpInvalidoException()
            : base("El cursor no es válido o no corresponde a esta búsqueda.")
        {
        }
    }
}
