namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Lo que hace cada vuelta del asistente gráfico.
/// </summary>
public enum AccionAsistente
{
    /// <summary>Despliegue nuevo o sobre un sitio propio.</summary>
    Instalar,
    /// <summary>Vuelve a desplegar el paquete. Los datos de la base se conservan.</summary>
    Actualizar,
    /// <summary>Vuelve a desplegar el paquete aunque la versión sea la misma.</summary>
    Reparar,
    /// <summary>Pone de nuevo el usuario inicial y su contraseña desde el paquete.</summary>
    Restablecer,
    /// <summary>Quita esta instalación del equipo, con o sin datos.</summary>
    Desinstalar,
    /// <summary>
    /// Cambia a mano una llave cuando divergen las dos.
    /// </summary>
    CorregirLlave
}
