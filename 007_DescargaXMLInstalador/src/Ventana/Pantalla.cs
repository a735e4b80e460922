namespace DescargaXML.Instalador.Ventana;

/// <summary>Qué pantalla toca. La secuencia la arma el asistente según la situación, no es fija.</summary>
public enum Pantalla
{
    /// <summary>
    /// Bienvenida is the zero value. Declaration order is not the flow the wizard builds.
    /// </summary>
    Bienvenida,
    Requisitos,
    Sitio,
    SqlServer,
    /// <summary>La base ya tiene una llave distinta: necesita un cargador nuevo.</summary>
    LlaveExistente,
    Add,
    UsuarioInicial,
    Resumen,
    Instalando,
    /// <summary>La llave ya está: toca mandar un respaldo de ella antes de seguir.</summary>
    LlaveMaestra,
    Listo,
    /// <summary>Borra una instalación de este equipo, después de una confirmación doble.</summary>
    Desinstalar,
    Error
}
