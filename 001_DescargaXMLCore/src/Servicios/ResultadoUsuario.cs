namespace DescargaXML.Core.Servicios
{
    /// <summary>
    /// Resultado de una operación de gestión de usuarios.
    /// </summary>
    public sealed record ResultadoUsuario(bool Exito, string? Error)
    {
        /// <summary>
        /// Success always carries a null Error, so callers can rely on Exito alone to tell the
        /// outcome.
        /// </summary>
        public static ResultadoUsuario Ok() => new(true, null);
        /// <summary>
        /// Exito is false and the message is kept exactly as given; an empty string is not rejected
        /// here.
        /// </summary>
        public static ResultadoUsuario Falla(string error) => new(false, error);
    }

    /// <summary>
    /// Carga de trabajo de un usuario concreto. Sólo para administradores: permite
    /// decidir a quién se le reasignan las empresas antes de eliminarlo.
    ///
    /// <para><see cref="EmpresasResponsable"/> cuenta las empresas cuyo responsable
    /// es este usuario. <see cref="EmpresasApoyo"/> cuenta en cuántas empresas
    /// figura como usuario de apoyo.</para>
    /// </summary>
    public sealed record CargaUsuario(
        int EmpresasResponsable,
        int EmpresasApoyo,
        string? EquipoSupervisado,
        // Tareas abiertas del usuario.
        int PendientesAbiertos = 0)
    {
        /// <summary>True cuando hay algo que reasignar o conservar.</summary>
        public bool Hay =>
            EmpresasResponsable > 0 || EmpresasApoyo > 0 || EquipoSupervisado != null
            || PendientesAbiertos > 0;
    }
}
