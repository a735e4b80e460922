namespace DescargaXML.Core.Acceso;

/// <summary>Por qué falló un intento de inicio de sesión, para que la bitácora lo anote</summary>
public enum MotivoFalloInicio
{
    /// <summary>
    /// Values start at zero, so a default-initialized field reads as UsuarioInexistente.
    /// </summary>
    UsuarioInexistente = 0,
    Contrasena = 1,
    Bloqueado = 2
}

/// <summary>Filtro de resultados de la bitácora de acceso</summary>
public enum ResultadoBitacora
{
    Todos = 0,
    Correctos = 1,
    Fallos = 2
}
