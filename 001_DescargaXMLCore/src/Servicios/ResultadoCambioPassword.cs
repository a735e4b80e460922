using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios
{
    /// <summary>
    /// Resultado de cambiar/restaurar una contraseña. <see cref="Usuario"/> sólo
    /// se rellena cuando el resultado es positivo: hay que devolverlo a quien
    /// invocó el servicio para que pueda continuar trabajando como ese usuario.
    /// </summary>
    public sealed record ResultadoCambioPassword(bool Exito, string? Error, Usuario? Usuario = null)
    {
        /// <summary>
        /// Success is the only case that fills Usuario.
        /// </summary>
        public static ResultadoCambioPassword Ok(Usuario usuario) => new(true, null, usuario);
        /// <summary>
        /// Usuario keeps its null default here, so check Exito before reading it.
        /// </summary>
        public static ResultadoCambioPassword Falla(string error) => new(false, error);
    }
}
